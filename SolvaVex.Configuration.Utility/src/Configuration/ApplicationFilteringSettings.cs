/*
 * Data shapes for the application list that ApplicationManager writes as camel-cased JSON; each
 * entry pairs an executable or DLL name with an enabled flag and an optional agent token.
 */
using System.Collections.Generic;

namespace SolvaVex.Configuration.Utility.Configuration
{
    public class ApplicationFilteringSettings
    {
        public bool ShouldDisableAll { get; set; }
        public bool ShouldEnableAll { get; set; }
        public IEnumerable<ApplicationConfiguration> ApplicationConfiguration { get; set; }
    }

    public class ApplicationConfiguration
    {
        public string ApplicationDllOrExeName { get; set; }
        public bool IsEnabled { get; set; }
        public string AgentToken { get; set; }
    }

}
