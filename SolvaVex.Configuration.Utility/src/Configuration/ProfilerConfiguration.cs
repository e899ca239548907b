namespace SolvaVex.Configuration.Utility.Configuration
{
    //Enable profiling value is specific to multiplexor, not to the intake server params
    //based on https://www.stackify.com/net-datadog-multiplexing/
    public class ProfilerConfiguration
    {
        /// <summary>
        /// Values map one-to-one to the keys in ProfilerKeys. A null value means the key is deleted
        /// when the configuration is written.
        /// </summary>
        public ProfilerConfiguration(ProfilerType profilerType)
        {
            ProfilerType = profilerType;
        }

        public ProfilerType ProfilerType { get; }
        public string ProfilerName { get; set; }
        public string EnableProfiling { get; set; }
        public string ProfilerId { get; set; }
        public string ProfilerPath32 { get; set; }
        public string ProfilerPath64 { get; set; }
        public string ProfilerPath { get; set; }
        public string RevertRejitCallOrder { get; set; }
        public string ProfilerPriority { get; set; }
    }
}
