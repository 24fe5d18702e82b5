/*
 * Navigates from an open registry key to its hive root and to its parent key by parsing the key's
 * full name, which starts with the hive name.
 */
using Microsoft.Win32;
using System;

namespace CefSharpScraper.Utils
{
    public static class RegistryExtensions
    {
        public static RegistryKey GetBaseKey(this RegistryKey key)
        {
            // The text before the first backslash is the hive name; a top-level key has no
            // backslash, so IndexOf returns -1 and Substring throws.
            var subBaseKeyName = key.Name.Substring(0, key.Name.IndexOf("\\"));
            switch (subBaseKeyName)
            {
                case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
                case "HKEY_USERS": return Registry.Users;
                case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
                case "HKEY_CURRENT_CONFIG": return Registry.CurrentConfig;
                case "HKEY_PERFORMANCE_DATA": return Registry.PerformanceData;
                case "HKEY_DYN_DATA": return Registry.DynData;
                default: throw new Exception("Registry base key not supported.");
            }
        }

        public static RegistryKey GetParentKey(this RegistryKey key, bool writable = false)
        {
            var i = key.Name.IndexOf("\\");
            var j = key.Name.LastIndexOf("\\");
            // Takes everything between the first and the last backslash, trailing backslash
            // included. For HKEY_CURRENT_USER\Software\Foo\Bar, i = 17 and j = 30, giving
            // 'Software\Foo\' relative to the hive.
            var parentName = key.Name.Substring(i + 1, j - i);
            // Returns null if the parent cannot be opened; the caller owns the returned key and
            // should dispose it.
            return key.GetBaseKey().OpenSubKey(parentName, writable);
        }
    }
}
