namespace SolvaVex.Configuration.Utility.Options
{
    public class ApplicationConfigurationOptions
    {
        /// <summary>
        /// The application list file.
        /// </summary>
        public string Path { get; set; }
        public bool IsCrashDumpEnabled { get; set; }
    }
}
