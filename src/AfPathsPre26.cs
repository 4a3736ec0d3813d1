using Microsoft.Win32;
using OSIsoft.Setup.AF.ExtensionMethods;

namespace OSIsoft.Setup.AF
{
    /// <summary>
    /// Reads values from the 32-bit registry view. Every getter returns null when the key or value
    /// is absent.
    /// </summary>
    public static class AfPathsPre26
    {
        #region Non-Public Members

        private const string InstallationDataSubKey = @"SOFTWARE\PISystem\AF Server\InstallData";

        #endregion

        #region Public Methods

        /// <summary>
        ///     Verifies the existence of an existing AF installation and retrieves Pre2.6 installation path from
        ///     registry.
        /// </summary>
        /// <returns>AF installation path on success or null.</returns>
        public static string GetExistingInstallationPath()
        {
            var path = GetString(@"SOFTWARE\PISystem\AF Server", "CurrentInstallationPath");
            // The trailing backslash is only added when a path was found; null passes through.
            return path?.EnsureTrailingBackslash();
        }

        /// <summary>
        ///     Retrieves Pre2.6 AF SQL Database Server from registry.
        /// </summary>
        /// <returns>Pre2.6 AF SQL Database Server.</returns>
        public static string GetFdSqlDbServer()
        {
            return GetString(InstallationDataSubKey, "FDSQLDBSERVER");
        }

        /// <summary>
        ///     Retrieves Pre2.6 AF SQL Database Name from registry.
        /// </summary>
        /// <returns>Pre2.6 AF SQL Database Name.</returns>
        public static string GetFdSqlDbName()
        {
            return GetString(InstallationDataSubKey, "FDSQLDBNAME");
        }

        #region Helpers

        private static string GetString(string key, string variable)
        {
            // On a 64-bit OS the Registry32 view is the WOW6432Node-redirected part of HKLM.
            return new RegistryHelper(RegistryHive.LocalMachine).GetStringValue(RegistryView.Registry32, key, variable);
        }

        #endregion

        #endregion
    }
}
