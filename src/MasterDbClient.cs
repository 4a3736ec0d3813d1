/*
 * Runs server-level checks over a connection to the master database: the SQL Server version,
 * sysadmin membership and whether a named database exists. Each query method calls
 * ValidateDatabaseOpen first, so Open must have succeeded. The role and existence checks report
 * false on any query error rather than throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace OSIsoft.Setup.AF
{
    public class MasterDbClient : AfSqlClient
    {
        #region Public Overrides

        /// <summary>
        /// Fixes the connection to master, because the base Open puts DatabaseName in the
        /// connection string.
        /// </summary>
        public override string DatabaseName => "master";
        #endregion

        #region Methods

        private Version GetSqlServerVersion()
        {
            ValidateDatabaseOpen();

            using (var cmd = new SqlCommand("DECLARE @SqlServerVersion nvarchar(max); SET @SqlServerVersion = CAST(SERVERPROPERTY (N'ProductVersion') AS nvarchar(128)); SELECT @SqlServerVersion;", SqlConnection))
            {
                cmd.CommandTimeout = 3600;
                
                var retVal = cmd.ExecuteScalar();
                if (retVal == null)
                {
                    throw new ValidationException("Failed to get SQL Server version.");
                }
                // ProductVersion is dotted text such as "12.0.6024.0"; the Version constructor
                // throws if the text does not parse.
                return new Version(retVal.ToString());

            }
        }

        public void ValidateSqlServerIsMinimumVersion(Version minimumVersion)
        {
            if (minimumVersion == null)
            {
                throw new NullReferenceException(nameof(minimumVersion));
            }
            var sqlServerVersion = GetSqlServerVersion();
            // Versions compare component by component; e.g. 12.0.5000.0 is below 12.0.6024.0 and
            // fails, while 13.0.1601.5 passes.
            if (sqlServerVersion < minimumVersion)
            {
                throw new ValidationException($"Unsupported Microsoft SQL Server Version. Mininum version: {minimumVersion}, Actual version: {sqlServerVersion}");
            }
        }

        public void ValidateUserRoleSysadmin()
        {
            if (!IsUserRole("sysadmin"))
            {
                // IsUserRole also returns false on query errors, so those errors end in this
                // message too.
                throw new ValidationException("The currently logged in user is not 'sysadmin' for " + ServerUrl + ".");
            }
        }

        public bool AfDatabaseExists(string afDatabaseName)
        {
            ValidateDatabaseOpen();

            // Any exception raised by the query makes the method return false.
            try
            {
                using (var cmd = SqlConnection.CreateCommand())
                {
                    cmd.CommandTimeout = 3600;
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.Add("@my_database_name", SqlDbType.NVarChar).Value = afDatabaseName;
                    cmd.CommandText = "SELECT [name] FROM [sys].[databases] WHERE [name] = @my_database_name";

                    var retVal = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches; the returned name is also
                    // compared without regard to case.
                    if (retVal != null &&
                        string.Compare(retVal.ToString(), afDatabaseName, StringComparison.InvariantCultureIgnoreCase) ==
                        0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        private bool IsUserRole(string serverRoleMember)
        {
            ValidateDatabaseOpen();

            try
            {
                using (var cmd = new SqlCommand("SELECT IS_SRVROLEMEMBER (@serverRoleMember);", SqlConnection))
                {
                    cmd.CommandTimeout = 3600;
                    cmd.Parameters.Add("@serverRoleMember", SqlDbType.NVarChar, 128).Value = serverRoleMember;

                    var retVal = cmd.ExecuteScalar();
                    if (retVal == null)
                    {
                        throw new ValidationException("Failed to whether the currenly logged in user's role is " +
                                                      serverRoleMember + " for " + ServerUrl + ".");
                    }

                    var valueString = retVal.ToString();
                    // IS_SRVROLEMEMBER yields 1, 0 or NULL; NULL arrives as DBNull, whose text is
                    // empty, so only 1 counts. Exceptions, including the ValidationException
                    // above, are caught below and give false.
                    return valueString == "1";
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        #endregion
    }
}
