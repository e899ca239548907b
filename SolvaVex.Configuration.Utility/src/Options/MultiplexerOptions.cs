using System.Collections.Generic;
using SolvaVex.Configuration.Utility.Configuration;

namespace SolvaVex.Configuration.Utility.Options
{
    public class MultiplexerOptions
    {
        public bool DeveloperMode { get; set; }

        /// <summary>
        /// Profiler id to profiler name (ProfilerNamesConsts).
        /// </summary>
        public Dictionary<string, string> KnownProfilersDictionary { get; set; }

        public string CorConfigurationPath { get; set; }
        public string CoreClrConfigurationPath { get; set; }

        /// <summary>
        /// The file that keeps the saved settings of the external profiler for that runtime.
        /// </summary>
        public string GetPath(ProfilerType profilerType) =>
            profilerType == ProfilerType.Cor ? CorConfigurationPath : CoreClrConfigurationPath;
    }
}
