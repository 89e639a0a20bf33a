/*
 * Stores the tool's configuration as named values under HKEY_LOCAL_MACHINE\Software, where every
 * process on the machine sees the same settings. Each read reopens the key and falls back to a
 * default when the value is absent, and time spans are stored as whole seconds.
 */
using System;
using Microsoft.Win32;

namespace ExcelRefresh.Excel
{
    public static class Settings
    {
        #region Private Properties

        /// <summary>
        /// CreateSubKey opens or creates each level, so reads never fail on a missing key.
        /// </summary>
        private static RegistryKey BaseKey { get { return Registry.LocalMachine.CreateSubKey("Software").CreateSubKey("Excel Refresher"); } }

        #endregion

        #region Public Properties

        public static string[] FoldersToScan
        {
            get { return (string[])BaseKey.GetValue("Folders", new string[0]); }
            set { BaseKey.SetValue("Folders", value, RegistryValueKind.MultiString); }
        }

        public static int MaxThreads
        {
            get { return Convert.ToInt32(BaseKey.GetValue("MaxThreads", 3)); }
            // Stored as a QWord, which reads back as a long, so the getter narrows it with
            // Convert.ToInt32.
            set { BaseKey.SetValue("MaxThreads", value, RegistryValueKind.QWord); }
        }

        public static TimeSpan RefreshTimeout
        {
            get { return TimeSpan.FromSeconds(Convert.ToInt32(BaseKey.GetValue("RefreshTimeout", 300))); }
            // Convert.ToInt32 rounds half to even, so 90.5 seconds is stored as 90.
            set { BaseKey.SetValue("RefreshTimeout", Convert.ToInt32(value.TotalSeconds), RegistryValueKind.QWord); }
        }

        public static TimeSpan FileScanFrequency
        {
            get { return TimeSpan.FromSeconds(Convert.ToInt32(BaseKey.GetValue("FileScanFrequency", 7200))); }
            set { BaseKey.SetValue("FileScanFrequency", Convert.ToInt32(value.TotalSeconds), RegistryValueKind.QWord); }
        }

        public static string CopyRefreshedFilesToFolder
        {
            get { return (string)BaseKey.GetValue("CopyRefreshedFilesToFolder", string.Empty); }
            set { BaseKey.SetValue("CopyRefreshedFilesToFolder", value, RegistryValueKind.String); }
        }

        #endregion
    }
}
