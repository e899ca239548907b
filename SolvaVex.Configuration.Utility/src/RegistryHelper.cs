using System;
using Microsoft.Win32;

namespace SolvaVex.Configuration.Utility
{
    /// <summary>
    /// Reads and writes values under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// The value as a string, or null when the key or the value is absent; "" names the key's
        /// default value.
        /// </summary>
        public static string TryGetRegistryValue(RegistryView view, string path, string valueName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = baseKey.OpenSubKey(path))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        /// <summary>
        /// The lines of a multi-string value; none when the key or the value is absent.
        /// </summary>
        public static string[] GetRegistryValues(string path, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key?.GetValue(valueName) as string[] ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Writes a string, or a string[] as a multi-string; null deletes the value. The key is
        /// made when missing.
        /// </summary>
        public static void SetRegistryVariable(string path, string valueName, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(path, true))
            {
                if (value == null)
                {
                    key.DeleteValue(valueName, false);
                }
                else
                {
                    key.SetValue(valueName, value, value is string[] ? RegistryValueKind.MultiString : RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// The key opened writable, or null when it is absent.
        /// </summary>
        public static RegistryKey GetRegistryKey(string path)
        {
            return Registry.LocalMachine.OpenSubKey(path, true);
        }
    }
}
