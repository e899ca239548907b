/*
 * Configures Windows Error Reporting local crash dumps per application through registry subkeys
 * under the WER root's LocalDumps key. Enable creates a subkey holding a dump folder, count and
 * type, and marks it with a CreatedBySolvaVex value. Disable deletes the subkey only when that
 * mark is present, so settings made by anyone else are left in place. The LocalDumps key is opened
 * writable once and cached in RootKey. Every application name passes through
 * FixAppNameForDotnetCore, so .dll names map to dotnet.exe. Both public methods log and swallow
 * any exception.
 */
using System;
using Microsoft.Win32;
using Serilog;
using SolvaVex.Configuration.Utility.Configuration;

namespace SolvaVex.Configuration.Utility.Manager
{
    public class CrashDumpManager
    {
        /// <summary>
        /// Names of the LocalDumps subkey and of the values written under each application's
        /// subkey.
        /// </summary>
        private static class Keys
        {
            public const string LocalDumpRootKey = "LocalDumps";
            public const string DumpCount = "DumpCount";
            public const string DumpFolder = "DumpFolder";
            public const string DumpType = "DumpType";
            public const string CreatedBySolvaVex = "CreatedBySolvaVex";
        }

        public class CrashDumpDetails
        {
            public string DumpFolder { get; set; }
            public int DumpCount { get; set; }
            public int DumpType { get; set; }
            public bool CreatedBySolvaVex { get; set; }

            /// <summary>
            /// Absent DumpType, DumpCount or marker values read as 0, so a missing marker gives
            /// CreatedBySolvaVex false. The int casts expect DWORD values; a value of another kind
            /// makes the cast throw.
            /// </summary>
            public static CrashDumpDetails FromRegistryKey(RegistryKey regKey)
            {
                return new CrashDumpDetails
                {
                    DumpFolder = regKey.GetValue(Keys.DumpFolder)?.ToString(),
                    DumpType = (int)regKey.GetValue(Keys.DumpType, 0),
                    DumpCount = (int)regKey.GetValue(Keys.DumpCount, 0),
                    CreatedBySolvaVex = (int)regKey.GetValue(Keys.CreatedBySolvaVex, 0) == 1
                };
            }

            /// <summary>
            /// DumpFolder is stored as an expandable string, so a placeholder such as %PROGRAMDATA%
            /// is kept as written rather than expanded here.
            /// </summary>
            public void WriteToRegistryKey(RegistryKey regKey)
            {
                regKey.SetValue(Keys.DumpCount, DumpCount, RegistryValueKind.DWord);
                regKey.SetValue(Keys.DumpFolder, DumpFolder, RegistryValueKind.ExpandString);
                regKey.SetValue(Keys.DumpType, DumpType, RegistryValueKind.DWord);
                if (CreatedBySolvaVex)
                {
                    regKey.SetValue(Keys.CreatedBySolvaVex, 1, RegistryValueKind.DWord);
                }
                else
                {
                    // The one-argument DeleteValue throws when the marker is absent; in the shown
                    // code this method is only reached from Enable with CreatedBySolvaVex true, so
                    // this branch is not taken there.
                    regKey.DeleteValue(Keys.CreatedBySolvaVex);
                }
            }
        }

        private ILogger _logger;

        public CrashDumpManager(ILogger logger)
        {
            _logger = logger;
        }

        private RegistryKey _rootKey;
        /// <summary>
        /// Opened on first use and then reused for the object's lifetime. It throws when the WER
        /// root key is missing and creates LocalDumps when it does not exist yet.
        /// </summary>
        private RegistryKey RootKey
        {
            get
            {
                if (_rootKey == null)
                {
                    var root = RegistryHelper.GetRegistryKey(RegistryPaths.WER);
                    if (root == null)
                    {
                        throw new Exception(@"Failed to find WER root key SOFTWARE\Microsoft\Windows\Windows Error Reporting in registery. WER is not available");
                    }
                    _rootKey = root.OpenSubKey(Keys.LocalDumpRootKey, true) ?? root.CreateSubKey(Keys.LocalDumpRootKey, true);
                }
                return _rootKey;
            }
        }

        /// <summary>
        /// For example "Service.dll" becomes "dotnet.exe", so enabling dumps for one .dll
        /// application configures them for every process run by dotnet.exe, and disabling it
        /// removes them for all of them.
        /// </summary>
        private string FixAppNameForDotnetCore(string appName)
        {
            if (appName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.Warning($"Application name is {appName}, we assume this will be run with dotnet.exe, Registry key will be for 'dotnet.exe'. This will cause generation of crash dump for any .Net Core application.");
                return "dotnet.exe";
            }

            return appName;
        }

        private RegistryKey GetRegistryKeyForApplication(string appName, bool createIfNeeded)
        {
            appName = FixAppNameForDotnetCore(appName);
            var registryKey = RootKey.OpenSubKey(appName, true);
            if (registryKey == null && createIfNeeded)
            {
                registryKey = RootKey.CreateSubKey(appName, true);
            }
            return registryKey;
        }

        private CrashDumpDetails GetDetailsForApplication(string appName)
        {
            // Reads without creating a key; null means the application has no LocalDumps subkey.
            using (var registryKey = GetRegistryKeyForApplication(appName, false))
                return registryKey != null ? CrashDumpDetails.FromRegistryKey(registryKey) : null;
        }

        private void DeleteDetailsForApplication(string appName)
        {
            // DeleteSubKey throws when the subkey is missing or has subkeys of its own; Disable's
            // catch logs that.
            RootKey.DeleteSubKey(FixAppNameForDotnetCore(appName));
        }


        private void SetDetailsForApplication(string appName, CrashDumpDetails details)
        {
            using (var registryKey = GetRegistryKeyForApplication(appName, true))
                details.WriteToRegistryKey(registryKey);
        }

        public void Enable(string appName)
        {
            try
            {
                _logger.Information($"Enabling local crash dump for application {appName}");
                var details = GetDetailsForApplication(appName);
                // An existing subkey is left untouched whoever created it, and only its current
                // values are logged.
                if (details != null)
                {
                    _logger.Information($"Crash dump is already enabled for application {appName}");
                }
                else
                {
                    // The folder uses the name as given, e.g. ...\Dumps\Service.dll, even though
                    // the registry key is dotnet.exe. Three dumps are kept, with dump type 2.
                    details = new CrashDumpDetails
                    {
                        DumpFolder = $@"%PROGRAMDATA%\SolvaVex\Dumps\{appName}",
                        DumpCount = 3,
                        DumpType = 2,
                        CreatedBySolvaVex = true
                    };
                    SetDetailsForApplication(appName, details);
                }

                _logger.Information($"Crash dump folder: {details.DumpFolder} (maximum of {details.DumpCount} dumps)");
                _logger.Information($"Crash dump type: {details.DumpType}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to activate crash dumps for {appName}");
            }
        }

        /// <summary>
        /// Does nothing when the application has no subkey; only subkeys carrying the SolvaVex
        /// marker are deleted.
        /// </summary>
        public void Disable(string appName)
        {
            try
            {
                var details = GetDetailsForApplication(appName);
                if (details != null)
                {
                    _logger.Information($"Disabling local crash dump for application {appName}");
                    if (details.CreatedBySolvaVex)
                    {
                        DeleteDetailsForApplication(appName);
                        _logger.Information($"Crash dump configuration was deleted for {appName}");
                    }
                    else
                    {
                        _logger.Information($"Crash dump configuration was not created by SolvaVex, leaving settings as is - crash dump will continue to be created for {appName} at {details.DumpFolder}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Failed to activate crash dumps for {appName}");
            }
        }
    }
}
