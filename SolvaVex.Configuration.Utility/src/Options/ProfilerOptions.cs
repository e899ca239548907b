/*
 * Holds the profiler settings read from settings.json: the agent's Cor and CoreClr profiler
 * configurations, alone and behind the multiplexer, plus the agent's homes, token and server
 * address. Program fills it once and overwrites the token and server address from enable's
 * arguments before it hands the object to the environment and registry clients.
 */
using System.Collections.Generic;
using SolvaVex.Configuration.Utility.Configuration;

namespace SolvaVex.Configuration.Utility.Options
{
    public class ProfilerOptions
    {
        public ProfilerConfiguration CorConfiguration { get; set; }
        public ProfilerConfiguration CoreClrConfiguration { get; set; }
        public ProfilerConfiguration CorMultiplexerConfiguration { get; set; }
        public ProfilerConfiguration CoreClrMultiplexerConfiguration { get; set; }

        /// <summary>
        /// The agent's own configurations, alone or behind the multiplexer.
        /// </summary>
        public IEnumerable<ProfilerConfiguration> Configurations => new[]
        {
            CorConfiguration, CoreClrConfiguration, CorMultiplexerConfiguration, CoreClrMultiplexerConfiguration
        };

        public string CorProfilerHome { get; set; }
        public string CoreClrProfilerHome { get; set; }
        public string SolvaVexAgentToken { get; set; }
        public string SolvaVexAgentServerAddress { get; set; }
    }
}
