/*
 * Keeps the product's settings as values under one HKLM key and reads Windows setup flags from
 * HKLM\SYSTEM\Setup. GetSetting converts a stored value to the requested type and falls back to
 * the caller's default when the value is absent or anything fails. SaveSetting writes ints as
 * DWORD and every other value as invariant-culture text, with DateTime in the shared format so
 * GetSetting can parse it back. The setup checks read a missing value as 0.
 */
using System;
using System.Globalization;
using log4net;
using Microsoft.Win32;

namespace PrisaRix.Core {
    /// <summary>
    /// The product's settings, kept as values of one HKLM key (<see cref="Constants.RegistryKeyPath"/>).
    /// A DateTime is kept as its yyyyMMdd text, so it reads back both as a DateTime and as that string.
    /// </summary>
    public static class RegistryHelper {
        /// <summary>
        /// Only the date is kept, so a saved DateTime reads back at midnight of that day.
        /// </summary>
        private const string DateFormat = "yyyyMMdd";
        private const string SetupKeyPath = @"SYSTEM\Setup";
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        #region Settings

        /// <summary>
        /// A missing key or value gives defaultValue, and so does any exception from opening,
        /// parsing or converting, which is logged as a warning and not thrown. For example, a DWORD
        /// 1 read as int returns 1, while stored text "abc" read as int fails in ChangeType and
        /// returns the default.
        /// </summary>
        public static T GetSetting<T>(string name, T defaultValue) {
            try {
                using (var key = Registry.LocalMachine.OpenSubKey(Constants.RegistryKeyPath)) {
                    object value = key == null ? null : key.GetValue(name);
                    if (value == null)
                        return defaultValue;
                    // The saved text is in DateFormat, so it is parsed with exactly that pattern
                    // rather than through the general conversion below.
                    if (typeof(T) == typeof(DateTime))
                        return (T)(object)DateTime.ParseExact(value.ToString(), DateFormat, CultureInfo.InvariantCulture);
                    return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) {
                Log.WarnFormat("Unable to read setting {0}: {1}", name, ex.Message);
                return defaultValue;
            }
        }

        /// <summary>
        /// CreateSubKey makes the key if it is absent; unlike GetSetting, exceptions here reach the
        /// caller. A bool is saved as "True" or "False" text and converts back through GetSetting.
        /// </summary>
        public static void SaveSetting<T>(string name, T value) {
            using (var key = Registry.LocalMachine.CreateSubKey(Constants.RegistryKeyPath)) {
                if (value is int)
                    key.SetValue(name, value, RegistryValueKind.DWord);
                else if (value is DateTime)
                    key.SetValue(name, ((DateTime)(object)value).ToString(DateFormat, CultureInfo.InvariantCulture), RegistryValueKind.String);
                else
                    key.SetValue(name, Convert.ToString(value, CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
        }

        /// <summary>
        /// True even for an empty string value, since only a missing value counts as absent.
        /// </summary>
        public static bool SettingExists(string name) {
            using (var key = Registry.LocalMachine.OpenSubKey(Constants.RegistryKeyPath)) {
                return key != null && key.GetValue(name) != null;
            }
        }

        #endregion

        #region Windows setup state

        /// <summary>
        /// Windows is in audit mode (factory) while HKLM\SYSTEM\Setup\AuditInProgress is 1.
        /// </summary>
        public static bool SystemIsInAuditMode() {
            return GetSetupValue("AuditInProgress") == 1;
        }

        /// <summary>
        /// The out-of-box experience runs while HKLM\SYSTEM\Setup\OOBEInProgress is 1.
        /// </summary>
        public static bool SystemOobeIsInProgress() {
            return GetSetupValue("OOBEInProgress") == 1;
        }

        /// <summary>
        /// A missing key or value gives 0, so both setup checks report false; a value
        /// Convert.ToInt32 cannot read throws to the caller.
        /// </summary>
        private static int GetSetupValue(string name) {
            using (var key = Registry.LocalMachine.OpenSubKey(SetupKeyPath)) {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        #endregion
    }
}
