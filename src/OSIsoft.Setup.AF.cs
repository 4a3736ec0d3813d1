using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

using OSIsoft.Setup.AF.ExtensionMethods;

namespace OSIsoft.Setup.AF
{
    /// <summary>
    /// Lists SQL Server instances by scanning the local Windows services.
    /// </summary>
    public static class AfSqlServer
    {
        #region Public Methods

        /// <summary>
        ///     Lists the SQL Server instances installed on this machine:
        ///     - the default instance (MSSQLSERVER) as the machine name
        ///     - named instances (MSSQL$) as machine name and instance name
        /// </summary>
        /// <returns>List of local SQL Server instances.</returns>
        public static List<string> GetSqlSrvInstances()
        {
            var instances = ServiceController.GetServices();
            // The service "MSSQLSERVER" is the default instance. It is listed first, as the bare
            // machine name.
            var names = (from service in instances
                where string.Compare(service.ServiceName, "MSSQLSERVER", StringComparison.CurrentCultureIgnoreCase) == 0
                select Environment.MachineName).ToList();
            // Named instances follow. For example, service "MSSQL$SQLEXPRESS" on host HOST gives
            // "HOST\SQLEXPRESS".
            names.AddRange(from service in instances
                where service.ServiceName.IndexOf("MSSQL$", StringComparison.CurrentCultureIgnoreCase) >= 0
                select Environment.MachineName + @"\" + service.ServiceName.Substring("MSSQL$".Length));
            return names;
        }

        #endregion
    }
}
