/*
 * Detects an installed third-party profiler from registry values and supplies its settings, so it
 * can be chained behind the multiplexer. Setup copies selected entries from that profiler's agent
 * config file into machine environment variables, switches the agent on, and writes each given
 * service name to its blacklist registry key. Removal passes null for those same registry entries.
 * It never asks for its environment variables back on uninstall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Options;
using Serilog;

namespace SolvaVex.Configuration.Utility.Client
{
    internal class DynatraceProfilerIntegration : IExternalProfilerIntegration
    {
        private readonly ILogger _logger;

        // Source of truth for which env vars can be configured and mapped from the config file:
        // https://www.dynatrace.com/support/help/shortlink/dotnet-on-premises#install-oneagent
        static readonly Dictionary<string, string> ConfigurationValueToEnvVars = new Dictionary<string, string>
        {
            { "tenant", "DT_TENANT" },
            { "tenantToken", "DT_TENANTTOKEN" },
            { "serverAddress", "DT_CONNECTION_POINT" },
            { "location", "DT_LOCATION" },
        };
        
        public DynatraceProfilerIntegration(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Ignores profilerType: a non-empty 64-bit path value in the registry counts as installed
        /// for both runtimes.
        /// </summary>
        public bool IsProfilerInstalled(ProfilerType profilerType)
        {
            return !string.IsNullOrEmpty(RegistryHelper.TryGetRegistryValue(RegistryView.Default, RegistryPaths.DYNATRACE_PROFILER_64, string.Empty));
        }

        public ProfilerConfiguration GetProfilerConfiguration(ProfilerType profilerType)
        {
            // ProfilerPath and ProfilerPath32 both take the 32-bit registry value. Priority and
            // rejit order stay null, so writing these settings through EnvironmentVariablesClient
            // deletes those variables.
            return new ProfilerConfiguration(profilerType)
            {
                ProfilerName = ProfilerNamesConsts.Dynatrace,
                ProfilerId = "{B7038F67-52FC-4DA2-AB02-969B3C1EDA03}",
                EnableProfiling = "1",
                ProfilerPath = RegistryHelper.TryGetRegistryValue(RegistryView.Default, RegistryPaths.DYNATRACE_PROFILER_32, string.Empty),
                ProfilerPath32 = RegistryHelper.TryGetRegistryValue(RegistryView.Default, RegistryPaths.DYNATRACE_PROFILER_32, string.Empty),
                ProfilerPath64 = RegistryHelper.TryGetRegistryValue(RegistryView.Default, RegistryPaths.DYNATRACE_PROFILER_64, string.Empty),
            };
        }

        private static void AddToDynaTraceBlacklist(string app)
        {
            RegistryHelper.SetRegistryVariable(RegistryPaths.DYNATRACE_BLACKLIST, app, "BLACKLISTED");
        }

        public void PerformAdditionalSetupSteps((string service, string appName)[] appList)
        {
            _logger.Information("Setting up DynaTrace-specific configurations.");

            SetDynatraceEnvVars();
            // Only the service name of each pair is written to the blacklist.
            foreach (var app in appList)
            {
                AddToDynaTraceBlacklist(app.service);
            }
        }

        /// <summary>
        /// Clear keys in registry. DynaTrace blacklisted apps need post-uninstall removal.
        /// Env vars removal is handled by our code (ClientBase.RemoveProfiler)
        /// </summary>
        public void PerformAdditionalRemovalSteps(string[] appList)
        {
            foreach (var app in appList)
                RegistryHelper.SetRegistryVariable(RegistryPaths.DYNATRACE_BLACKLIST, app, null);
        }

        public bool SupportsProfiler(string profilerName)
        {
            return profilerName == ProfilerNamesConsts.Dynatrace;
        }

        public bool ShouldRestoreEnvironmentVariablesOnUninstall
        {
            get
            {
                return false;
            }
        }

        private void SetDynatraceEnvVars()
        {
            foreach (var kvp in GetDynaTraceEnvironmentVariables())
            {
                _logger.Information($"Setting up dynatrace-specific env var: {kvp.Key}");
                // see https://www.dynatrace.com/support/help/shortlink/dotnet-on-premises#install-oneagent
                Environment.SetEnvironmentVariable(kvp.Key, kvp.Value, EnvironmentVariableTarget.Machine);
            }
        }

        private static Dictionary<string, string> GetDynaTraceEnvironmentVariables()
        {
            // see https://www.dynatrace.com/support/help/shortlink/dotnet-on-premises#install-oneagent
            var configFilePath = Environment.ExpandEnvironmentVariables("%ProgramData%\\dynatrace\\oneagent\\agent\\config\\ruxitagentproc.conf");
            var dic = new Dictionary<string, string>();

            // Throws if the file is absent, because File.ReadAllLines is not guarded here.
            foreach (var line in File.ReadAllLines(configFilePath))
            {
                // Splits at the first space into a key and the rest. For "tenant abc" the key is
                // "tenant" and the value is "abc"; for "location a b" the value keeps its inner
                // space as "a b".
                var lineParts = line.Split(new[] { " " }, 2, StringSplitOptions.RemoveEmptyEntries);
                // Lines with no value after the key, such as a bare key or a blank line, are
                // skipped.
                if (lineParts.Length != 2)
                    continue;

                var key = lineParts[0];

                var value = lineParts[1];

                if (ConfigurationValueToEnvVars.TryGetValue(key, out var environmentVariableName))
                    dic[environmentVariableName] = value;
            }

            // activate the profiler
            dic.Add("DT_AGENTACTIVE", "true");

            return dic;
        }
    }
}
