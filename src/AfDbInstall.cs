/*
 * Orders the connect and validate calls needed before installing or backing up the AF SQL
 * database. MasterDbClient handles the server-level checks and AfDbClient the checks on the
 * database itself. Each client is opened, validated and disposed within a single call.
 */
using System;
using OSIsoft.AF.Service;
using OSIsoft.Setup.AF.ExtensionMethods;

namespace OSIsoft.Setup.AF
{
    public class AfDbInstall
    {
        #region Public Methods

        public static Version SqlServerMinimumVersion => new Version("12.0.6024.0");
        public static int ServerSchemaCompatabilityVersionToBeInstalled => 210000060;
        public static int AfDbMinimumCompatibilityLevel => 120;
        public static Version ClientCompatibilityMinimumVersion => dcServerCommon.MinimumClientCompatabilityVersion;
        public static Version ServerCompatibilityMinimumVersion => dcServerCommon.MinimumServerCompatabilityVersion;
        public static Version CurrentServerCompatabilityVersion => dcServerCommon.CurrentServerCompatabilityVersion;

        /// <summary>
        /// Returns the existing schema version when the database exists and passes every check, or
        /// 0 when it does not exist; any failed check throws. When sqlScriptExecution is true, an
        /// existing database requires db_owner and a new one requires sysadmin.
        /// </summary>
        public static int ValidateForInstall(Boolean sqlScriptExecution, string afDbName, String sqlServerUrl)
        {
            using (var masterDbClient = new MasterDbClient())
            {
                masterDbClient.Open(sqlServerUrl.OsiFormatSqlStr());
                masterDbClient.ValidateSqlServerIsMinimumVersion(SqlServerMinimumVersion);
                // AfDatabaseExists returns false on any query error, so such an error leads down
                // the new-database path.
                if (masterDbClient.AfDatabaseExists(afDbName))
                {
                    using (var db = new AfDbClient(afDbName))
                    {
                        db.Open(sqlServerUrl.OsiFormatSqlStr());
                        if (sqlScriptExecution)
                        {
                            db.ValidateDbOwner();
                        }
                        db.ValidateExistingAfDatabaseWillNotBeDowngraded(ServerSchemaCompatabilityVersionToBeInstalled);
                        db.ValidateExistingAfDatabaseCollation();
                        db.ValidateExistingAfDatabaseCompatibilityLevel(AfDbMinimumCompatibilityLevel);
                        return db.GetAfDatabaseSchemaVersion();
                    }
                }
                else if (sqlScriptExecution)
                {
                    masterDbClient.ValidateUserRoleSysadmin();
                }
            }
            return 0;
        }

        /// <summary>
        /// An empty or null backupFile makes ValidateBackupDiskSpace check the latest full backup
        /// locations from msdb instead.
        /// </summary>
        public static void ValidateForBackup(string databaseName, String sqlServerUrl, string backupFile)
        {
            using (var db = new AfDbClient(databaseName))
            {
                db.Open(sqlServerUrl.OsiFormatSqlStr());
                db.ValidateBackupDiskSpace(backupFile);
            }
        }
        #endregion
    }
}
