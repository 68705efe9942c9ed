/*
 * Reads, writes and deletes registry values given paths such as 'HKLM\SOFTWARE\...'. Each call
 * opens the named hive in the chosen 32- or 64-bit view and closes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public class RegistryQuery : IRegistryQuery
    {
        /// <summary>
        /// Short and long hive names map to the same hive, in any case; other hives aren't known.
        /// </summary>
        private static readonly Dictionary<string, RegistryHive> Hives =
            new Dictionary<string, RegistryHive>(StringComparer.OrdinalIgnoreCase)
            {
                ["HKLM"] = RegistryHive.LocalMachine,
                ["HKEY_LOCAL_MACHINE"] = RegistryHive.LocalMachine,
                ["HKCU"] = RegistryHive.CurrentUser,
                ["HKEY_CURRENT_USER"] = RegistryHive.CurrentUser
            };

        public Dictionary<string, string> QueryAll(string key, bool is64BitView)
        {
            using (var baseKey = OpenBaseKey(key, is64BitView, out var subKey))
            using (var regKey = baseKey.OpenSubKey(subKey))
            {
                // A missing key gives null, not an empty dictionary. Values are turned into
                // strings, so a multi-string value gives the name of its array type.
                return regKey?.GetValueNames().ToDictionary(name => name, name => regKey.GetValue(name)?.ToString());
            }
        }

        public void WriteValue(string key, string name, string value, bool is64BitView, RegistryValueType type)
        {
            // CreateSubKey creates any missing keys along the way, so a write to a new path works.
            using (var baseKey = OpenBaseKey(key, is64BitView, out var subKey))
            using (var regKey = baseKey.CreateSubKey(subKey))
            {
                regKey?.SetValue(name, value, (RegistryValueKind)type);
            }
        }

        public void DeleteValue(string key, string name, bool is64BitView)
        {
            using (var baseKey = OpenBaseKey(key, is64BitView, out var subKey))
            using (var regKey = baseKey.OpenSubKey(subKey, true))
            {
                regKey?.DeleteValue(name, false);
            }
        }

        private static RegistryKey OpenBaseKey(string key, bool is64BitView, out string subKey)
        {
            var separator = key.IndexOf('\\');
            subKey = separator < 0 ? string.Empty : key.Substring(separator + 1);
            // An unknown hive throws KeyNotFoundException. For example, 'HKLM\SOFTWARE\X' gives
            // hive LocalMachine and subKey 'SOFTWARE\X', and a bare 'HKLM' gives an empty subKey.
            var hive = Hives[separator < 0 ? key : key.Substring(0, separator)];
            return RegistryKey.OpenBaseKey(hive, is64BitView ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
