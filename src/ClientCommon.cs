/*
 * Checks whether an installed Excel meets a minimum version by finding Excel.exe through the
 * registry and reading its file version. CheckExcelVersion chooses which registry views to search,
 * and GetExcelVersionFromRegistry scans the per-version InstallRoot keys within one view.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace OSIsoft.Setup.AF
{
    public class ClientCommon
    {
       
        private const int MinExcelVersion = 14;
        private const int MinExcelBuild = 7015;
        private const string ExcelRegKey = @"SOFTWARE\Microsoft\Office\{0}.0\Excel\InstallRoot";

        #region Client Installed Software
        /// <summary>
        /// True when Excel's major version is above 14, or is 14 with a build of at least 7015;
        /// e.g. 14.0.7015 passes, 14.0.6000 fails and 16.x passes. excelVersion receives the major
        /// version even when the result is false, and stays 0 when no Excel is found.
        /// </summary>
        public static bool CheckExcelVersion(out int excelVersion)
        {
            FileVersionInfo retVal = null;
            excelVersion = 0;

            // On 64-bit Windows the 32-bit view is searched first, and the 64-bit view only if
            // nothing is found there.
            var baseKey = Environment.Is64BitOperatingSystem
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                : Registry.LocalMachine;
            if (baseKey != null)
            {
                retVal = GetExcelVersionFromRegistry(baseKey);
            }

            if (retVal == null && Environment.Is64BitOperatingSystem)
            {
                using (var baseKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    retVal = GetExcelVersionFromRegistry(baseKey64);
                }
            }

            if (retVal == null)
            {
                return false;
            }
            excelVersion = retVal.ProductMajorPart;
            return retVal.ProductMajorPart > MinExcelVersion ||
                   (retVal.ProductMajorPart >= MinExcelVersion && retVal.ProductBuildPart >= MinExcelBuild);
        }

        private static FileVersionInfo GetExcelVersionFromRegistry(RegistryKey registryKeyBase)
        {
            FileVersionInfo retVal = null;
            // Probes version keys 12.0 through 49.0; a later match overwrites an earlier one, so
            // the highest version with an existing Excel.exe wins.
            for (var index = 12; index < 50; index++)
            {
                var keyPath = string.Format(ExcelRegKey, index);

                RegistryKey registryKey;
                try
                {
                    // An error while opening a key is treated as the key being absent.
                    registryKey = registryKeyBase.OpenSubKey(keyPath);
                }
                catch (Exception)
                {
                    registryKey = null;
                }

                if (registryKey != null)
                {
                    var pathName = registryKey.GetValue(@"Path");
                    if (pathName != null)
                    {
                        var excelExe = Path.Combine(pathName.ToString(), "Excel.exe");
                        if (File.Exists(excelExe))
                        {
                            retVal = FileVersionInfo.GetVersionInfo(excelExe);
                        }
                    }
                    registryKey.Close();
                }
            }

            // Closes the base key passed in, so callers cannot use it afterwards.
            registryKeyBase.Close();
            return retVal;
        }


        #endregion
    }
}
