/*
 * Installs and removes this agent's CLR profiler settings for both the Cor and CoreClr runtimes,
 * and leaves where settings are stored to subclasses through abstract get, set and remove hooks.
 * On install, if another profiler is detected, its settings are first saved through
 * MultiplexerManager. The multiplexer's settings then take the plain runtime keys, both profilers'
 * settings move to keys named after each profiler, and a list of the two names is written. With no
 * other profiler, the agent's settings take the plain keys alone. Removal reverses this using the
 * saved settings, which are the only state carried from install to uninstall.
 */
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Manager;
using SolvaVex.Configuration.Utility.Options;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.Linq;
using static SolvaVex.Configuration.Utility.Utility.Logging;
using static System.Environment;
using static SolvaVex.Configuration.Utility.Manager.MultiplexerManager;
using static SolvaVex.Configuration.Utility.Configuration.ProfilerKeyConstants;

namespace SolvaVex.Configuration.Utility.Client
{
    public abstract class ClientBase
    {
        protected readonly ILogger Logger;
        protected readonly ProfilerOptions ProfilerOptions;
        protected readonly MultiplexerManager MuxManager;
        /// <summary>
        /// Built by the constructor from the same logger and manager. Subclasses use it to detect
        /// another profiler and to pick removal hooks by profiler name.
        /// </summary>
        protected readonly ExternalProfilerIntegrationFactory ExternalProfilerIntegrationFactory;


        /// <summary>
        /// Returns the detected other profiler's settings for the runtime, or null when none is
        /// found. SetProfiler treats null as the single-profiler case.
        /// </summary>
        public abstract ProfilerConfiguration TryGetExternalProfilerIntegration(ProfilerType profilerType, (string service, string appName)[] appList);
        /// <summary>
        /// A null or whitespace profilerName targets the plain runtime keys. Any other name targets
        /// keys with that name inserted, as built by GetKeys.
        /// </summary>
        protected abstract void SetProfilerConfiguration(ProfilerConfiguration configuration, string profilerName);
        protected abstract void RemoveProfilerConfiguration(ProfilerType profilerType, string profilerName, string[] appNames);
        protected abstract void SetVariable(string key, string value);
        protected abstract void RemoveVariable(string key);
        protected abstract string GetVariable(string key);
        /// <summary>
        /// Key under which MultiplexerManager saves and later finds the other profiler's settings.
        /// Install and removal must get the same value.
        /// </summary>
        protected abstract string GetExternalProfilerKey();

        protected ClientBase(ILogger logger, IOptions<ProfilerOptions> profilerOptions, MultiplexerManager muxManager)
        {
            ExternalProfilerIntegrationFactory =  new ExternalProfilerIntegrationFactory(logger, muxManager);
            MuxManager = muxManager;
            Logger = logger;
            ProfilerOptions = profilerOptions.Value;
        }

        /// <summary>
        /// Runs the Cor pass, then the CoreClr pass, each with its own pair of settings from
        /// options. setIfSingle decides whether the agent is written when no other profiler is
        /// found.
        /// </summary>
        public void SetProfiler(bool setIfSingle, (string service, string appName)[] appList)
        {
            Logger.LogStart(LogEventLevel.Information);
            SetProfiler(ProfilerType.Cor, 
                            ProfilerOptions.CorConfiguration, 
                            ProfilerOptions.CorMultiplexerConfiguration,
                            setIfSingle, appList);
            SetProfiler(ProfilerType.CoreClr, 
                            ProfilerOptions.CoreClrConfiguration, 
                            ProfilerOptions.CoreClrMultiplexerConfiguration,
                            setIfSingle, appList);
            Logger.LogEnd(LogEventLevel.Information);
        }


        private void SetProfiler(ProfilerType profilerType, 
                                    ProfilerConfiguration solvavexConfig,
                                    ProfilerConfiguration multiplexerConfig, 
                                    bool setIfSingle, 
                                    (string service, string appName)[] appList)
        {
            Logger.Information($"Set configuration for {profilerType} profiler type");

            // In EnvironmentVariablesClient this detection also runs the integration's setup
            // steps, so those steps have already run when the ID check below returns early.
            ProfilerConfiguration externalConfig = TryGetExternalProfilerIntegration(profilerType, appList);

            //external config exists
            if(externalConfig != null)
            {
                // Either ID on the plain keys means the agent or the multiplexer is already in
                // place. Going on would save the agent's own settings as the other profiler's.
                if (externalConfig.ProfilerId == solvavexConfig.ProfilerId ||
                    externalConfig.ProfilerId == multiplexerConfig.ProfilerId)
                {
                    Logger.Warning("There is SolvaVex profiler config already set, skipping");
                    return;
                }

                Logger.Information("Using multiplexer");
                Logger.Information("Existing config :" + JsonConvert.SerializeObject(externalConfig));
                // Saved before any write below, because the plain keys are overwritten next and
                // RemoveProfiler restores the other profiler from this copy.
                MuxManager.StoreConfigurationToFile(externalConfig, GetExternalProfilerKey());

                MuxManager.FillValues(externalConfig);

                Logger.Information("Setting multiplexer profiler config");
                // The multiplexer takes the plain keys, which are the ones the runtime reads to
                // load a profiler.
                SetProfilerConfiguration(multiplexerConfig, null);

                Logger.Information("Setting existing profiler config");
                // Needs a non-blank ProfilerName, because a blank one makes GetKeys pick the plain
                // keys written just above.
                SetProfilerConfiguration(externalConfig, externalConfig.ProfilerName);

                Logger.Information("Setting SolvaVex profiler config");
                SetProfilerConfiguration(solvavexConfig, solvavexConfig.ProfilerName);

                // Example: names A and B give "A;B", stored under COR_PROFILERS for Cor or
                // CORECLR_PROFILERS for CoreClr. The agent's name always comes first.
                var profilerList = $"{solvavexConfig.ProfilerName};{externalConfig.ProfilerName}";
                Logger.Information($"Setting profiler list '{profilerList}'");
                SetVariable(profilerType.GetProfilersListKey(), profilerList);
            }
            else
            {
                //no external config
                if (!setIfSingle)
                {
                    Logger.Information("Skipping single profiler");
                    return;
                }

                Logger.Information("Using single profiler");
                // Only the agent is present, so its settings go straight to the plain keys with no
                // multiplexer and no profiler list.
                SetProfilerConfiguration(solvavexConfig, null);
            }
        }

        /// <summary>
        /// Mirrors SetProfiler with a Cor pass, then a CoreClr pass. removeIfSingle decides whether
        /// plain keys holding only the agent are cleared.
        /// </summary>
        public void RemoveProfiler(bool removeIfSingle, string[] appNames)
        {
            Logger.LogStart(LogEventLevel.Information);
            RemoveProfiler(ProfilerType.Cor, ProfilerOptions.CorConfiguration,
                            removeIfSingle, appNames);
            RemoveProfiler(ProfilerType.CoreClr, ProfilerOptions.CoreClrConfiguration,
                            removeIfSingle, appNames);
            Logger.LogEnd(LogEventLevel.Information);
        }

        private void RemoveProfiler(ProfilerType profilerType, ProfilerConfiguration solvavexConfig,
                                        bool removeIfSingle, string[] appNames)
        {
            Logger.LogStart(LogEventLevel.Information);
            Logger.Information($"Remove configuration for {profilerType} profiler type");
            // Settings saved by SetProfiler under the same key. Their presence is what marks a
            // multiplexed install.
            ProfilerConfiguration externalConfig = MuxManager.TryGetConfigurationFromFile(profilerType, GetExternalProfilerKey());

            if (externalConfig != null)
            {
                // Resolved by the saved ProfilerName. Only its restore flag is used in this
                // method.
                var externalProfilerIntegration =  this.ExternalProfilerIntegrationFactory.GetExternalProfilerIntegration(externalConfig.ProfilerName);

                Logger.Information("Removing multiplexer configuration");
                // Clears the multiplexer from the plain keys before the other profiler can be put
                // back on them.
                RemoveProfilerConfiguration(profilerType, null, appNames);

                Logger.Information("Restore external config");
                // The named keys come from the saved ID through MultiplexerManager, not from the
                // saved ProfilerName. In EnvironmentVariablesClient the removal below also runs
                // the matching integration's removal steps.
                var externalName = MuxManager.GetProfilerName(externalConfig.ProfilerId);
                // dynatrace handles it on its own:
                RemoveProfilerConfiguration(profilerType, externalName, appNames);
                
                // For GenericExternalProfilerIntegration this writes the saved settings back to
                // the plain keys. DynatraceProfilerIntegration returns false, so the plain keys
                // stay cleared.
                if (externalProfilerIntegration.ShouldRestoreEnvironmentVariablesOnUninstall)
                {
                    SetProfilerConfiguration(externalConfig, null);
                }

                Logger.Information("Remove SolvaVex config");
                RemoveProfilerConfiguration(profilerType, solvavexConfig.ProfilerName, appNames);

                Logger.Information("Removing profiler list");
                RemoveVariable(profilerType.GetProfilersListKey());

                // Dropped last, so an exception in an earlier step leaves the saved settings in
                // place for a later run.
                MuxManager.RemoveConfiguration(profilerType, GetExternalProfilerKey());
            }
            else
            {
                if (!removeIfSingle)
                {
                    Logger.Information("Skipping single profiler");
                    return;
                }

                ProfilerKeys keys = profilerType.GetKeys(null);
                // The plain ID is compared with case-sensitive ordinal equality. Another
                // profiler's ID, or an absent variable (null), leaves everything untouched.
                if (GetVariable(keys.ProfilerId) != solvavexConfig.ProfilerId)
                {
                    Logger.Warning("Not SolvaVex config, skipping removal");
                    return;
                }

                RemoveProfilerConfiguration(profilerType, null, appNames);
            }

            Logger.LogEnd(LogEventLevel.Information);
        }

        /// <summary>
        /// What the plain keys of the runtime hold.
        /// </summary>
        public ProfilerConfiguration GetProfilerConfiguration(ProfilerType profilerType)
        {
            // Reads only the plain keys. ProfilerName, priority and rejit order stay null, and
            // absent variables come back as null.
            ProfilerKeys keys = profilerType.GetKeys(null);
            return new ProfilerConfiguration(profilerType)
            {
                EnableProfiling = GetVariable(keys.EnableProfiling),
                ProfilerId = GetVariable(keys.ProfilerId),
                ProfilerPath = GetVariable(keys.ProfilerPath),
                ProfilerPath32 = GetVariable(keys.ProfilerPath32),
                ProfilerPath64 = GetVariable(keys.ProfilerPath64)
            };
        }

        public string GetProfilersList(ProfilerType profilerType) => GetVariable(profilerType.GetProfilersListKey());

        public bool IsConfigurationMatch(ProfilerConfiguration configuration)
        {
            Logger.LogStart();
            var result = false;
            // Candidates must share the runtime and the ID, with the ID compared ignoring case.
            var matchingConfigs =  ProfilerOptions.Configurations.Where(candidate => 
                candidate.ProfilerType == configuration.ProfilerType && 
                candidate.ProfilerId.Equals(configuration.ProfilerId, StringComparison.OrdinalIgnoreCase)).ToList();

            if (matchingConfigs.Count == 0)
            {
                Logger.Verbose($"Didn't find matching configuration for [{configuration.ProfilerType}: {configuration.ProfilerId}]");
            }
            else if (matchingConfigs.FirstOrDefault(candidate => 
                candidate.ProfilerPath32.Equals(configuration.ProfilerPath32, StringComparison.OrdinalIgnoreCase) &&
                candidate.ProfilerPath64.Equals(configuration.ProfilerPath64, StringComparison.OrdinalIgnoreCase)) != null)
            {
                result = true;
                Logger.Verbose($"Found matching configuration for [{configuration.ProfilerType}: {configuration.ProfilerId}]");

            }
            else
            {
                Logger.Verbose($"Configuration for [{configuration.ProfilerType}: {configuration.ProfilerId}] has different DLL path.");
            }
            Logger.LogEnd();
            return result;
        }
    }
}
