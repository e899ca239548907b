/*
 * Stores profiler settings as machine-wide environment variables, filling in ClientBase's storage
 * hooks. Each setting becomes one variable whose name comes from ProfilerKeyConstants, and removal
 * sets variables to null, which deletes them. Detecting another profiler is handed to
 * ExternalProfilerIntegrationFactory, and settings saved for removal are filed under the key
 * "Env". It also writes the agent's home, token and server address variables, separate from any
 * profiler's settings.
 */
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Manager;
using SolvaVex.Configuration.Utility.Options;
using Microsoft.Extensions.Options;
using Serilog;
using System;
using static SolvaVex.Configuration.Utility.Configuration.ProfilerKeyConstants;

namespace SolvaVex.Configuration.Utility.Client
{
    class EnvironmentVariablesClient : ClientBase
    {

        public EnvironmentVariablesClient(ILogger logger, IOptions<ProfilerOptions> profilerOptions, MultiplexerManager muxManager)
            : base(logger, profilerOptions,muxManager)
        {
        }

        public void SetGlobalVariables()
        {
            Logger.LogStart();
            // Values come straight from options. A null option value deletes that variable instead
            // of setting it empty.
            Environment.SetEnvironmentVariable(CorProfilerHome, ProfilerOptions.CorProfilerHome, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(CoreClrProfilerHome, ProfilerOptions.CoreClrProfilerHome, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(SolvaVexAgentToken, ProfilerOptions.SolvaVexAgentToken, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(SolvaVexAgentServerAddress, ProfilerOptions.SolvaVexAgentServerAddress, EnvironmentVariableTarget.Machine);
            Logger.LogEnd();
        }

        public void RemoveGlobalVariables()
        {
            Logger.LogStart();
            Environment.SetEnvironmentVariable(CorProfilerHome, null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(CoreClrProfilerHome, null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(SolvaVexAgentServerAddress, null, EnvironmentVariableTarget.Machine);
            Logger.LogEnd();
        }


        public override ProfilerConfiguration TryGetExternalProfilerIntegration(ProfilerType profilerType, (string service, string appName)[] appList)
        {
            // Besides returning settings, the factory runs the detected integration's setup steps
            // before ClientBase decides whether to use them.
            return ExternalProfilerIntegrationFactory.TryGetExternalProfilerIntegration(profilerType, appList);
        }

        protected override void SetProfilerConfiguration(ProfilerConfiguration configuration, string profilerName)
        {
            // With profilerName null, Cor settings go to COR_PROFILER and its sibling keys. With a
            // name N they go to COR_N_PROFILER and its siblings.
            ProfilerKeys keys = configuration.ProfilerType.GetKeys(profilerName);
            // Each null property deletes its variable, so settings with no priority or rejit order
            // clear any earlier values under those keys.
            Environment.SetEnvironmentVariable(keys.EnableProfiling, configuration.EnableProfiling, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerId, configuration.ProfilerId, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerPath, configuration.ProfilerPath, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerPath32, configuration.ProfilerPath32, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerPath64, configuration.ProfilerPath64, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerPriority, configuration.ProfilerPriority, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.RevertRejitCallOrder, configuration.RevertRejitCallOrder, EnvironmentVariableTarget.Machine);
        }

        protected override void RemoveProfilerConfiguration(ProfilerType profilerType, string profilerName, string[] appNames)
        {
            ProfilerKeys keys = profilerType.GetKeys(profilerName);
            Environment.SetEnvironmentVariable(keys.EnableProfiling, null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerId, null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerPath, null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerPath32, null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerPath64, null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.ProfilerPriority, null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable(keys.RevertRejitCallOrder, null, EnvironmentVariableTarget.Machine);

            // A null or non-matching name reaches GenericExternalProfilerIntegration, whose hook
            // does nothing. The name in ProfilerNamesConsts.Dynatrace reaches the blacklist
            // cleanup.
            ExternalProfilerIntegrationFactory.GetExternalProfilerIntegration(profilerName).PerformAdditionalRemovalSteps(appNames);
        }

        protected override void SetVariable(string key, string value)
        {
            Environment.SetEnvironmentVariable(key, value, EnvironmentVariableTarget.Machine);
        }

        protected override void RemoveVariable(string key)
        {
            Environment.SetEnvironmentVariable(key, null, EnvironmentVariableTarget.Machine);
        }

        protected override string GetVariable(string key)
        {
            // Returns null when the variable is absent, which ClientBase treats as a plain
            // mismatch.
            return Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine);
        }

        protected override string GetExternalProfilerKey()
        {
            // Must stay the same between install and uninstall, or RemoveProfiler will not find
            // the saved settings.
            return "Env";
        }
    }
}
