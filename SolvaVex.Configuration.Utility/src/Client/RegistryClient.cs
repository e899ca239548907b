/*
 * Stores profiler settings and environment variables as "KEY=VALUE" lines in the value named
 * Environment under one registry key, implementing ClientBase's storage hooks. Each operation
 * reads every line into a dictionary, changes it and writes every line back, so that value is the
 * only state these methods share. Deleting a key works by setting it to null, because SetKeyValues
 * leaves out null entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Manager;
using SolvaVex.Configuration.Utility.Options;
using Serilog;
using SolvaVex.Configuration.Utility.Arguments;

namespace SolvaVex.Configuration.Utility.Client
{
    internal class RegistryClient : ClientBase
    {
        /// <summary>
        /// Registry key whose Environment value holds the lines; GetExternalProfilerKey also
        /// returns it.
        /// </summary>
        private readonly string _path;

        public RegistryClient(ILogger logger, IOptions<ProfilerOptions> profilerOptions,
            MultiplexerManager muxManager, string path) : base(logger, profilerOptions, muxManager)
        {
            _path = path;
        }

        protected override void SetProfilerConfiguration(ProfilerConfiguration configuration, string profilerName)
        {
            // Key names come from the profiler type and name; null configuration values are
            // dropped when the lines are written back.
            var keys = ProfilerKeyConstants.GetKeys(configuration.ProfilerType, profilerName);
            var keyValues = GetKeyValues();

            keyValues[keys.EnableProfiling] = configuration.EnableProfiling;
            keyValues[keys.ProfilerId] = configuration.ProfilerId;
            keyValues[keys.ProfilerPath] = configuration.ProfilerPath;
            keyValues[keys.ProfilerPath32] = configuration.ProfilerPath32;
            keyValues[keys.ProfilerPath64] = configuration.ProfilerPath64;
            keyValues[keys.RevertRejitCallOrder] = configuration.RevertRejitCallOrder;

            SetKeyValues(keyValues);
        }

        protected override void RemoveProfilerConfiguration(ProfilerType profilerType, string profilerName, string[] appNames)
        {
            var keys = ProfilerKeyConstants.GetKeys(profilerType, profilerName);
            var keyValues = GetKeyValues();

            // Nulls mark these six keys, so SetKeyValues leaves them out of the rewritten lines.
            keyValues[keys.EnableProfiling] = null;
            keyValues[keys.ProfilerId] = null;
            keyValues[keys.ProfilerPath] = null;
            keyValues[keys.ProfilerPath32] = null;
            keyValues[keys.ProfilerPath64] = null;
            keyValues[keys.RevertRejitCallOrder] = null;

            SetKeyValues(keyValues);
        }

        protected override void SetVariable(string key, string value)
        {
            var values = GetKeyValues();
            values[key] = value;
            SetKeyValues(values);
        }

        protected override void RemoveVariable(string key)
        {
            var dictionary = GetKeyValues();
            dictionary.Remove(key);
            SetKeyValues(dictionary);
        }

        protected override string GetVariable(string key)
        {
            var values = GetKeyValues();
            // Returns null for an absent key instead of throwing.
            if (!values.ContainsKey(key))
                return null;

            return values[key];
        }

        protected override string GetExternalProfilerKey()
        {
            return _path;
        }

        public override ProfilerConfiguration TryGetExternalProfilerIntegration(ProfilerType profilerType, (string, string)[] appList)
        {
            // Reads keys for a null profiler name and returns null unless a profiler id is present
            // and MuxManager reports it as known.
            var keys = ProfilerKeyConstants.GetKeys(profilerType, null);
            var keyValues = GetKeyValues();

            if (!keyValues.TryGetValue(keys.ProfilerId, out var profilerId))
            {
                return null;
            }

            if (!MuxManager.IsKnownProfiler(profilerId))
            {
                return null;
            }

            // Missing entries leave these variables null; RevertRejitCallOrder is not read here.
            keyValues.TryGetValue(keys.EnableProfiling, out var enableProfiling);
            keyValues.TryGetValue(keys.ProfilerPath, out var profilerPath);
            keyValues.TryGetValue(keys.ProfilerPath32, out var profilerPath32);
            keyValues.TryGetValue(keys.ProfilerPath64, out var profilerPath64);

            return new ProfilerConfiguration(profilerType)
            {
                ProfilerId = profilerId,
                EnableProfiling = enableProfiling,
                ProfilerPath = profilerPath,
                ProfilerPath32 = profilerPath32,
                ProfilerPath64 = profilerPath64
            };
        }

        private Dictionary<string, string> GetKeyValues()
        {
            // Splits each line at its first '=' only, so "A=b=c" maps A to "b=c". A line without
            // '=' maps to itself, and duplicate keys make ToDictionary throw.
            return RegistryHelper.GetRegistryValues(_path, "Environment")
                .Select(s => s.Split(new[] { '=' }, 2))
                .ToDictionary(s => s.First(), s => s.Last());
        }

        private void SetKeyValues(Dictionary<string, string> dictionary)
        {
            // Skips null values, which is how the removal methods delete keys.
            var lines = dictionary.Where(pair => pair.Value != null)
                .Select(pair => pair.Key + '=' + pair.Value)
                .ToArray();

            RegistryHelper.SetRegistryVariable(_path, "Environment", lines);
        }
    }
}
