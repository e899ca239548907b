/*
 * Describes profilers from the configured known-profiler table and keeps profiler configurations
 * in JSON files, one file per ProfilerType path from the options, each holding a dictionary keyed
 * by the caller's key. FillValues completes a configuration's name, priority and rejit-order flag,
 * and fills its 32- and 64-bit paths from the registry when no path is set. Store, TryGet and
 * Remove each read the whole file, change the dictionary and write it back. Remove deletes the
 * file once its last key is gone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Newtonsoft.Json;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Options;
using Serilog;

namespace SolvaVex.Configuration.Utility.Manager
{
    public class MultiplexerManager
    {
        private readonly MultiplexerOptions _muxOptions;
        private readonly ILogger _logger;

        public MultiplexerManager(ILogger logger, IOptions<MultiplexerOptions> muxOptions)
        {
            _logger = logger;
            _muxOptions = muxOptions.Value;
        }

        public void FillValues(ProfilerConfiguration configuration)
        {
            _logger.LogStart();

            // An id missing from the known-profiler table gives the name "UNKNOWN".
            var knownProfilerName = GetProfilerName(configuration.ProfilerId);

            configuration.ProfilerName = knownProfilerName;

            configuration.ProfilerPriority = "1.0";

            // "1" only when the name equals ProfilerNamesConsts.NewRelic exactly, with case; every
            // other name, "UNKNOWN" included, gives "0".
            configuration.RevertRejitCallOrder = knownProfilerName.Equals(ProfilerNamesConsts.NewRelic) ? "1" : "0";

            // Get the profiler path from Registry if it is not in the configuration
            if (configuration.ProfilerPath == null && configuration.ProfilerPath32 == null && configuration.ProfilerPath64 == null)
            {
                // The [CLSID] placeholder in the path template is replaced with the profiler id.
                // The same path is then read under both the 32- and 64-bit registry views, so each
                // bitness gets its own path.
                var regpath = RegistryPaths.CLSID.Replace("[CLSID]", configuration.ProfilerId);

                configuration.ProfilerPath32 = RegistryHelper.TryGetRegistryValue(RegistryView.Registry32, regpath, "");
                configuration.ProfilerPath64 = RegistryHelper.TryGetRegistryValue(RegistryView.Registry64, regpath, "");
            }
        }

        /// <summary>
        /// In developer mode any id is accepted, although GetProfilerName still returns "UNKNOWN"
        /// for ids outside the table.
        /// </summary>
        public bool IsKnownProfiler(string profilerId)
        {
            return _muxOptions.DeveloperMode || _muxOptions.KnownProfilersDictionary.ContainsKey(profilerId);
        }

        public string GetProfilerName(string profilerId)
        {
            return _muxOptions.KnownProfilersDictionary.TryGetValue(profilerId, out var knownProfilerName) ? 
                knownProfilerName : 
                "UNKNOWN";
        }

        public void StoreConfigurationToFile(ProfilerConfiguration configuration, string key)
        {
            _logger.LogStart();

            var path = _muxOptions.GetPath(configuration.ProfilerType);
            // A missing file starts an empty dictionary; an existing one is read whole so that
            // other keys are kept.
            var dic = File.Exists(path) ?
                JsonConvert.DeserializeObject<Dictionary<string, ProfilerConfiguration>>(File.ReadAllText(path)) :
                new Dictionary<string, ProfilerConfiguration>();
            // Creates the folder before writing; this does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An existing key is replaced, so the latest call for a key wins.
            if (dic.ContainsKey(key))
                dic[key] = configuration;
            else
                dic.Add(key, configuration);
            File.WriteAllText(path, JsonConvert.SerializeObject(dic));

            _logger.LogEnd();
        }

        public ProfilerConfiguration TryGetConfigurationFromFile(ProfilerType profilerType, string key)
        {
            _logger.LogStart();

            var path = _muxOptions.GetPath(profilerType);

            if (!File.Exists(path))
            {
                _logger.Information("Path does not exits");
                return null;
            }

            var dic = JsonConvert.DeserializeObject<Dictionary<string, ProfilerConfiguration>>(File.ReadAllText(path));

            _logger.LogEnd();

            // A key missing from the file gives null, the same result as a missing file.
            return dic.ContainsKey(key) ? dic[key] : null;
        }

        public void RemoveConfiguration(ProfilerType profilerType, string key)
        {
            _logger.LogStart();

            var path = _muxOptions.GetPath(profilerType);

            if (!File.Exists(path))
            {
                _logger.Information("Path does not exits");
                return;
            }

            var dic = JsonConvert.DeserializeObject<Dictionary<string, ProfilerConfiguration>>(File.ReadAllText(path));
            // Removing an absent key changes nothing, but the file is still rewritten when other
            // keys remain.
            dic.Remove(key);
            if (dic.Any())
                // Update file as the dictionary still has elements
                File.WriteAllText(path, JsonConvert.SerializeObject(dic));
            else
                // Remove file as the dictionary is empty
                File.Delete(path);

            _logger.LogEnd();
        }
    }
}
