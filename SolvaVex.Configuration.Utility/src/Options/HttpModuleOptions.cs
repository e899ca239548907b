/*
 * Settings for the IIS HTTP module that IISServerManager adds and removes.
 */
namespace SolvaVex.Configuration.Utility.Options
{
    public class HttpModuleOptions
    {
        public string HttpModuleName { get; set; }
        public string Type { get; set; }
        public string PreConditions { get; set; }
    }
}
