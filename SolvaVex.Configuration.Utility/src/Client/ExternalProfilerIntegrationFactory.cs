/*
 * Holds the two profiler integrations and picks one, either by detection or by profiler name.
 * Detection tries them in order. On a hit it runs that integration's setup steps before returning
 * its settings, and with no hit it returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Manager;
using Serilog;

namespace SolvaVex.Configuration.Utility.Client
{
    public class ExternalProfilerIntegrationFactory
    {
        private readonly ILogger _logger;
        private readonly IEnumerable<IExternalProfilerIntegration> _externalProfilerIntegrations;

        /// <summary>
        /// Returns a list of classes which decide support and pre/post hooks for described external dot net profilers
        /// </summary>
        /// <param name="multiplexerManager">Used to recognise known multiplexer-compatible external profilers</param>
        public ExternalProfilerIntegrationFactory(ILogger logger, MultiplexerManager multiplexerManager)
        {
            _logger = logger;
            // Order matters for detection: the generic integration is tried first, so a known ID
            // on the plain variables wins over a registry install.
            _externalProfilerIntegrations = new IExternalProfilerIntegration[]
            {
                new GenericExternalProfilerIntegration(logger, multiplexerManager),
                new DynatraceProfilerIntegration(logger),
            };
        }

        public ProfilerConfiguration TryGetExternalProfilerIntegration(ProfilerType profilerType, (string service, string appName)[] appList)
        {
            var integration = TryGetExternalProfilerIntegration(profilerType);
            if (integration == null)
                return null;

            _logger.Information("External profiler was detected. Setting up multiplexor to work with it.");
            integration.PerformAdditionalSetupSteps(appList);
            return integration.GetProfilerConfiguration(profilerType);
        }

        private IExternalProfilerIntegration TryGetExternalProfilerIntegration(ProfilerType profilerType)
            => _externalProfilerIntegrations.FirstOrDefault(externalProfiler => externalProfiler.IsProfilerInstalled(profilerType));

        /// <summary>
        /// Single cannot throw with these two integrations, since their SupportsProfiler results
        /// are opposite for every name, null included.
        /// </summary>
        public IExternalProfilerIntegration GetExternalProfilerIntegration(string profilerName) =>
            _externalProfilerIntegrations.Single(integ => integ.SupportsProfiler(profilerName));
    }
}
