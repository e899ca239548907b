/*
 * Treats the profiler already on the plain runtime variables as the other profiler, provided
 * MultiplexerManager knows its ID. Its settings are read back from those machine variables. It has
 * no setup or removal steps, and it asks RemoveProfiler to write its variables back on uninstall.
 * It serves every profiler name except the one handled by DynatraceProfilerIntegration.
 */
using System;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Manager;
using SolvaVex.Configuration.Utility.Options;
using Serilog;

namespace SolvaVex.Configuration.Utility.Client
{
    class GenericExternalProfilerIntegration : IExternalProfilerIntegration
    {
        private readonly MultiplexerManager _muxManager;

        public GenericExternalProfilerIntegration(ILogger logger, MultiplexerManager muxManager)
        {
            this._muxManager = muxManager;
        }

        public bool IsProfilerInstalled(ProfilerType profilerType)
        {
            var profilerKey = ProfilerKeyConstants.GetKeys(profilerType, null);
            // Read from machine scope, so a variable set only for a process or a user is not seen.
            var externalProfilerGuid = Environment.GetEnvironmentVariable(profilerKey.ProfilerId, EnvironmentVariableTarget.Machine);
            if(externalProfilerGuid == null)
                return false;

            // An unrecognised ID is not adopted, so no multiplexing is set up for it.
            if (!_muxManager.IsKnownProfiler(externalProfilerGuid))
                return false;

            return true;
        }

        public ProfilerConfiguration GetProfilerConfiguration(ProfilerType profilerType)
        {
            var profilerKey = ProfilerKeyConstants.GetKeys(profilerType, null);
            var externalProfilerGuid = Environment.GetEnvironmentVariable(profilerKey.ProfilerId, EnvironmentVariableTarget.Machine);
            
            // ProfilerName, priority and rejit order stay null. Absent variables come back as
            // null.
            return new ProfilerConfiguration(profilerType)
            {
                ProfilerId = externalProfilerGuid,
                EnableProfiling = Environment.GetEnvironmentVariable(profilerKey.EnableProfiling, EnvironmentVariableTarget.Machine),
                ProfilerPath = Environment.GetEnvironmentVariable(profilerKey.ProfilerPath, EnvironmentVariableTarget.Machine),
                ProfilerPath32 = Environment.GetEnvironmentVariable(profilerKey.ProfilerPath32, EnvironmentVariableTarget.Machine),
                ProfilerPath64 = Environment.GetEnvironmentVariable(profilerKey.ProfilerPath64, EnvironmentVariableTarget.Machine),
            };
        }

        public void PerformAdditionalSetupSteps((string service, string appName)[] appList)
        {
        }

        public void PerformAdditionalRemovalSteps(string[] appList)
        {
        }

        /// <summary>
        /// Matches every name, null included, except the one constant checked here.
        /// </summary>
        public bool SupportsProfiler(string profilerName)
        {
            // dynatrace handles it on its own
            return profilerName != ProfilerNamesConsts.Dynatrace;
        }

        public bool ShouldRestoreEnvironmentVariablesOnUninstall
        {
            get
            {
                return true;
            }
        }
    }
}
