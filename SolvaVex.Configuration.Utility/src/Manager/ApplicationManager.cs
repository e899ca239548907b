/*
 * Keeps the per-application enable list in a JSON file at the configured path and turns local
 * crash dumps on or off with it. Enable, Disable and Remove each load the file as a dictionary
 * keyed by application name, or start empty when Enable overwrites. Each then changes entries in
 * memory and writes the whole list back in one SaveConfigFile call. LoadApplicationConfigurations
 * creates the file with an empty list when it is missing, so reading first is always possible.
 * Crash dumps are enabled only when the options flag is set, but Disable and Remove turn them off
 * for every listed name they find.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Options;
using Serilog;

namespace SolvaVex.Configuration.Utility.Manager
{
    public class ApplicationManager
    {
        private readonly ILogger _logger;
        private readonly ApplicationConfigurationOptions _options;
        private readonly CrashDumpManager _crashDumpManager;

        public ApplicationManager(ILogger logger, CrashDumpManager crashDumpManager, IOptions<ApplicationConfigurationOptions> options)
        {
            _logger = logger;
            _crashDumpManager = crashDumpManager;
            _options = options.Value;
        }

        /// <summary>
        /// With overwriteApplicationList true (the default), the saved list becomes exactly the
        /// given names and every earlier entry is dropped; with false, the names are merged into
        /// the existing file.
        /// </summary>
        public void Enable(IEnumerable<(string dllOrExeName, string agentToken)> appTuples, bool overwriteApplicationList = true)
        {
            _logger.LogStart();

            var configuration =
                overwriteApplicationList ?
                new Dictionary<string, ApplicationConfiguration>() :
                LoadApplicationConfigurations();

            foreach (var (dllOrExeName, agentToken) in appTuples)
            {
                if (agentToken != null)
                {
                    _logger.Information($"Enabling '{dllOrExeName}' with application token");
                }
                else
                {
                    _logger.Information($"Enabling '{dllOrExeName}' with machine token");
                }

                // For a name already present, a null token keeps the stored token rather than
                // clearing it; e.g. re-enabling "a.exe" with no token leaves its earlier
                // application token in place. A name repeated in appTuples also lands here instead
                // of making Add throw.
                if (configuration.ContainsKey(dllOrExeName))
                {
                    configuration[dllOrExeName].IsEnabled = true;

                    if (agentToken != null)
                    {
                        configuration[dllOrExeName].AgentToken = agentToken;
                    }
                }
                else
                {
                    configuration.Add(dllOrExeName, new ApplicationConfiguration()
                    {
                        ApplicationDllOrExeName = dllOrExeName,
                        AgentToken = agentToken,
                        IsEnabled = true
                    });
                }

                // Crash dump setup is tied to the options flag here, while Disable and Remove call
                // the crash dump manager regardless.
                if (_options.IsCrashDumpEnabled)
                {
                    _crashDumpManager.Enable(dllOrExeName);
                }
            }

            // The file is written once, after the loop; an exception earlier in the loop leaves
            // the file as it was.
            SaveConfigFile(new ApplicationFilteringSettings
            {
                ApplicationConfiguration = configuration.Values
            });

            _logger.LogEnd();
        }

        public void Disable(IEnumerable<string> appNames)
        {
            _logger.LogStart();

            var configuration = LoadApplicationConfigurations();

            foreach (var appName in appNames)
            {
                _logger.Information($"Disabling '{appName}'");
                // Names not in the file are logged and skipped without touching crash dump
                // settings.
                if (!configuration.ContainsKey(appName))
                {
                    _logger.Information($"'{appName}' not exists");
                    continue;
                }

                // Disable keeps the entry with IsEnabled false, so its token survives; Remove
                // below deletes the entry instead.
                configuration[appName].IsEnabled = false;
                _crashDumpManager.Disable(appName);
            }

            SaveConfigFile(new ApplicationFilteringSettings
            {
                ApplicationConfiguration = configuration.Values
            });

            _logger.LogEnd();
        }

        public void Remove(IEnumerable<string> appNames)
        {
            _logger.LogStart();

            var configuration = LoadApplicationConfigurations();

            foreach (var appName in appNames)
            {
                _logger.Information($"Disabling '{appName}'");
                if (!configuration.ContainsKey(appName))
                {
                    _logger.Information($"'{appName}' not exists");
                    continue;
                }

                // Removing the key drops the entry and its token from the saved list entirely.
                configuration.Remove(appName);
                _crashDumpManager.Disable(appName);
            }

            SaveConfigFile(new ApplicationFilteringSettings
            {
                ApplicationConfiguration = configuration.Values
            });

            _logger.LogEnd();
        }

        private void SaveConfigFile(ApplicationFilteringSettings appSettings)
        {
            // Property names are written camel-cased, e.g. "applicationDllOrExeName"; Json.NET
            // matches names without regard to case when reading, so LoadApplicationConfigurations
            // still maps them back.
            var json = JsonConvert.SerializeObject(appSettings, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            // Creates the parent folder before writing; this does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_options.Path));
            File.WriteAllText(_options.Path, json);
        }

        public Dictionary<string, ApplicationConfiguration> LoadApplicationConfigurations()
        {
            // A missing file is first written with an empty list, so the read below always finds a
            // file.
            if (!File.Exists(_options.Path))
            {
                var appSettings = new ApplicationFilteringSettings
                {
                    ApplicationConfiguration = new List<ApplicationConfiguration>()
                };
                SaveConfigFile(appSettings);
            }
            var fileContent = File.ReadAllText(_options.Path);
            var appSettingsAllConfig = JsonConvert.DeserializeObject<ApplicationFilteringSettings>(fileContent);
            // A file whose applicationConfiguration is null or absent yields an empty dictionary
            // instead of a null reference.
            appSettingsAllConfig.ApplicationConfiguration = appSettingsAllConfig.ApplicationConfiguration ?? new List<ApplicationConfiguration>();
            // ToDictionary throws on a repeated name or a null name. Keys compare with case, so
            // "App.exe" and "app.exe" become separate entries.
            return  appSettingsAllConfig.ApplicationConfiguration.ToDictionary(configuration => configuration.ApplicationDllOrExeName);
        }
    }
}
