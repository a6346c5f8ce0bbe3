using System;
using Microsoft.Win32;

namespace PrisaRix.Core.Utilities {
    /// <summary>
    /// Opens an HKEY_LOCAL_MACHINE key by its full name ("HKEY_LOCAL_MACHINE\...") in the 64-bit or the 32-bit registry view.
    /// </summary>
    public static class RegistryFake4 {
        public static RegistryKey GetKeyFromKeyName(string keyName, RegistryView view, bool writable) {
            int separator = keyName.IndexOf('\\');
            string hiveName = separator < 0 ? keyName : keyName.Substring(0, separator);
            string subKeyName = separator < 0 ? string.Empty : keyName.Substring(separator + 1);

            RegistryHive hive;
            switch (hiveName.ToUpperInvariant()) {
                case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                default: throw new ArgumentException("Unknown registry hive: " + hiveName, "keyName");
            }

            // The 32-bit view of SOFTWARE is its WOW6432Node subkey seen from the 64-bit view (Mono keeps one view only).
            if (view == RegistryView.Registry32 && subKeyName.StartsWith(@"SOFTWARE\", StringComparison.OrdinalIgnoreCase))
                subKeyName = @"SOFTWARE\WOW6432Node\" + subKeyName.Substring(@"SOFTWARE\".Length);
            return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(subKeyName, writable);
        }
    }
}
