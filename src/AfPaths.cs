using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using OSIsoft.Setup.AF.ExtensionMethods;

namespace OSIsoft.Setup.AF
{
    public static class AfPaths
    {
        #region Public Methods

        /// <summary>
        ///     Builds the AF installation path below the PIHOME64 path.
        /// </summary>
        /// <returns>AF installation path, or null when no PIHOME64 path is found.</returns>
        public static String GetExistingInstallationPath()
        {
            // GetPIHome64Path returns null on a 32-bit OS or when the value is missing.
            var piHome64Path = GetPIHome64Path();
            return piHome64Path == null ? null : Path.Combine(piHome64Path, "AF").EnsureTrailingBackslash();
        }

        /// <summary>
        ///     Retrieves PIHOME path from pipc.ini.
        /// </summary>
        /// <returns>PIHOME path.</returns>
        public static String GetPIHomePath()
        {
            StringBuilder strPIHome = new StringBuilder(256);
            // A file name without a directory is looked up in the Windows directory. "UNKNOWN" is
            // the default that marks a missing key. Values longer than the 256-character buffer
            // are truncated.
            GetPrivateProfileString("PIPC", "PIHOME", "UNKNOWN", strPIHome, 256, "pipc.ini");
            if (String.Compare(strPIHome.ToString(), "UNKNOWN", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return null;
            }
            return strPIHome.ToString().EnsureTrailingBackslash();
        }

        /// <summary>
        ///     Retrieves PIHOME64 path from registry.
        /// </summary>
        /// <returns>PIHOME64 path.</returns>
        public static String GetPIHome64Path()
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                return null;
            }

            // Always reads the 64-bit registry view, so a 32-bit process still sees the native
            // key.
            var regValue = new RegistryHelper(RegistryHive.LocalMachine).GetStringValue(RegistryView.Registry64, @"SOFTWARE\PISystem", "PIHOME");
            return regValue?.EnsureTrailingBackslash();
        }

        #endregion

        #region Non-Public Members

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key, string def,
            StringBuilder retVal, int size, string filePath);

        #endregion
    }
}
