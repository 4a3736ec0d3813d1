/*
 * Runs validation queries against one AF SQL database over the connection opened by the base
 * class, and turns failed checks into a ValidationException whose message is meant for the
 * installer. The install checks cover owner rights, schema downgrade, collation and compatibility
 * level. ValidateBackupDiskSpace estimates the backup size, reads free space per drive and
 * compares the two for the drives that hold backup files. Open must succeed first, because every
 * query uses SqlConnection, though only some methods call ValidateDatabaseOpen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace OSIsoft.Setup.AF
{
    public class AfDbClient : AfSqlClient
    {
        /// <summary>
        /// Set once by the constructor; the base class puts it in the connection string, so it
        /// selects the database that Open connects to.
        /// </summary>
        public override string DatabaseName { get; }

        public AfDbClient(string databaseName)
        {
            DatabaseName = databaseName;
        }

        public void ValidateExistingAfDatabaseCollation()
        {
            // CollationChk also returns false when the query yields no value.
            if (!CollationChk())
            {
                throw new ValidationException(
                    "The collation of the Asset Database does not match the collation of the Master database. Run the changecollation2.sql " +
                    "script, and re-run this installation.");
            }
        }

        /// <summary>
        /// Throws when the database's level is below the minimum; e.g. level 110 with a minimum of
        /// 120 fails, and the message names 'SQL Server 2014 (120)'.
        /// </summary>
        public void ValidateExistingAfDatabaseCompatibilityLevel(int minimumCompatibilityLevel)
        {
            if (GetAfDatabaseCompatibilityLevel() < minimumCompatibilityLevel)
            {
                throw new ValidationException("The database compatibility level must be set to " +
                                              GetCompatibilityLevelString(minimumCompatibilityLevel) +
                                              " or later for this installation to continue. Update the database compatibility level for database '" +
                                              DatabaseName + "', and re-run this installation.");
            }
        }

        public void ValidateDbOwner()
        {
            // IsDbUser returns false on any query error as well as for a non-member, so both cases
            // end in this message.
            if (!IsDbUser("db_owner"))
            {
                throw new ValidationException("The currently logged in user is not a db_owner for database " +
                                              SqlConnection.Database + ".");
            }
        }

        /// <summary>
        /// Returns the current schema version so the caller can reuse it; an equal version passes,
        /// and any higher existing version throws.
        /// </summary>
        public int ValidateExistingAfDatabaseWillNotBeDowngraded(int toBeInstalledSchemaVersion)
        {
            var currentSchemaVersion = GetAfDatabaseSchemaVersion();
            if (currentSchemaVersion > toBeInstalledSchemaVersion)
            {
                throw new ValidationException($"The existing AF SQL Database version ({currentSchemaVersion}) is newer " +
                                              $"than this AF SQL Database installation ({toBeInstalledSchemaVersion}). " +
                                              "Downgrades of the AF SQL Database are not supported.");
            }
            return currentSchemaVersion;
        }

        public int GetAfDatabaseSchemaVersion()
        {
            using (var cmd = new SqlCommand("usp_GetSchemaVersion", SqlConnection))
            {
                cmd.CommandTimeout = 3600;
                cmd.CommandType = CommandType.StoredProcedure;

                var spOutputVersionParam = new SqlParameter("@SchemaVersion", SqlDbType.Int)
                {
                    Direction = ParameterDirection.Output
                };
                cmd.Parameters.Add(spOutputVersionParam);

                // The string output parameter is registered, but only the integer @SchemaVersion
                // value is read.
                spOutputVersionParam = new SqlParameter("@strSchemaVersion", SqlDbType.NVarChar, int.MaxValue)
                {
                    Direction = ParameterDirection.Output
                };
                cmd.Parameters.Add(spOutputVersionParam);

                cmd.ExecuteNonQuery();

                // Output parameter values are available only after ExecuteNonQuery has completed.
                return Convert.ToInt32(cmd.Parameters["@SchemaVersion"].Value);
            }
        }

        int GetAfDatabaseCompatibilityLevel()
        {
            ValidateDatabaseOpen();

            using (var cmd = SqlConnection.CreateCommand())
            {
                cmd.CommandTimeout = 3600;
                cmd.CommandText = "SELECT compatibility_level FROM sys.databases WHERE name = @databaseName;";
                // After Open, SqlConnection.Database is the database named in the connection
                // string, so this reads the sys.databases row for DatabaseName.
                cmd.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = SqlConnection.Database;
                cmd.CommandType = CommandType.Text;

                var retVal = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches the name.
                if (retVal == null)
                {
                    throw new ValidationException("Failed to get compatibility level for " + SqlConnection.Database +
                                                  ".");
                }
                return Convert.ToInt32(retVal);
            }
        }

        bool CollationChk()
        {
            using (var cmd = SqlConnection.CreateCommand())
            {
                cmd.CommandTimeout = 3600;
                // The batch yields 1 when the connected database's collation differs from the
                // model database's and 0 otherwise; only 0 counts as a match.
                cmd.CommandText = @"DECLARE @result int = 0; 
                                        IF DATABASEPROPERTYEX(@databaseName, N'collation') != DATABASEPROPERTYEX(N'model', N'collation')
                                            BEGIN
                                                SET @result = 1;
                                            END; 
                                        SELECT @result;";
                cmd.Parameters.Add("@databaseName", SqlDbType.NVarChar, 128).Value = SqlConnection.Database;
                cmd.CommandType = CommandType.Text;

                var retVal = cmd.ExecuteScalar();
                if (retVal != null && Convert.ToInt32(retVal) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        bool IsDbUser(string member)
        {
            ValidateDatabaseOpen();

            // Every exception, including the ValidationException thrown below, is caught and
            // reported as false; only the ValidateDatabaseOpen check above can escape.
            try
            {
                using (var cmd = new SqlCommand("SELECT IS_MEMBER (@member);", SqlConnection))
                {
                    cmd.CommandTimeout = 3600;
                    cmd.Parameters.Add("@member", SqlDbType.NVarChar, 128).Value = member;

                    var retVal = cmd.ExecuteScalar();
                    if (retVal == null)
                    {
                        throw new ValidationException(
                            $"Failed to whether user is {member} for database {SqlConnection.Database}.");
                    }

                    var valueString = retVal.ToString();
                    // IS_MEMBER returns 1, 0 or NULL; NULL arrives as DBNull, whose text is empty,
                    // so only 1 yields true.
                    return valueString == "1";
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private string GetCompatibilityLevelString(int compatibilityLevel)
        {
            // Only 120 has a named label; any other level is shown as its bare number.
            switch (compatibilityLevel)
            {
                case 120:
                    return "'SQL Server 2014 (120)'";
                default:
                    return compatibilityLevel.ToString();
            }
        }

        /// <summary>
        /// Throws BackupDiskSpaceValidationException when a local drive holding a backup file has
        /// fewer free megabytes than the estimated backup size, and otherwise returns normally. An
        /// empty backupFile means the latest full backup paths recorded in msdb are checked
        /// instead.
        /// </summary>
        public void ValidateBackupDiskSpace(string backupFile)
        {
            var backupSizeInMb = 0;
            var drives = new Dictionary<string, int>();
            var dbFileNames = new List<string>();
            var databaseSize = string.Empty;
            var unallocated = string.Empty;

            using (var cmd = SqlConnection.CreateCommand())
            {
                cmd.CommandTimeout = 3600;
                cmd.CommandType = CommandType.Text;

                cmd.CommandText = "sp_spaceused @updateusage = N'TRUE'";
                // sp_spaceused returns two result sets; the first row is skipped with Read and
                // NextResult, and columns 0 and 3 of the second set's row are read as strings such
                // as "204800 KB".
                using (var dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.HasRows)
                    {
                        dataReader.Read();
                        dataReader.NextResult();
                        if (dataReader.Read())
                        {
                            var ord = 0;
                            if (!dataReader.IsDBNull(ord))
                            {
                                databaseSize = dataReader.GetString(ord);
                            }
                            ord++;
                            ord++;
                            // ord is 2 after the two increments, so the pre-increment reads column
                            // 3.
                            if (!dataReader.IsDBNull(++ord))
                            {
                                unallocated = dataReader.GetString(ord);
                            }
                        }
                    }
                }
            }

            using (var cmd = SqlConnection.CreateCommand())
            {
                cmd.CommandTimeout = 3600;
                cmd.CommandType = CommandType.Text;

                // xp_fixeddrives returns one row per drive with its letter and its free space in
                // MB, which are collected into drives, keyed by letter.
                cmd.CommandText = "xp_fixeddrives";
                using (var dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.HasRows)
                    {
                        var drive = string.Empty;
                        var sizeInMb = 0;

                        while (dataReader.Read())
                        {
                            var ord = 0;
                            if (!dataReader.IsDBNull(ord))
                            {
                                drive = dataReader.GetString(ord);
                            }
                            if (!dataReader.IsDBNull(++ord))
                            {
                                sizeInMb = dataReader.GetInt32(ord);
                            }
                            // drive and sizeInMb are declared outside the loop, so a NULL column
                            // keeps the previous row's value, and a repeated drive letter makes
                            // Add throw ArgumentException.
                            drives.Add(drive, sizeInMb);
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(backupFile))
            {
                // Selects the physical device of each database's most recent full ('D') backup by
                // joining each database's latest finish date back to its media row; the query is
                // not filtered by DatabaseName.
                var sqlCommand = new StringBuilder();
                sqlCommand.Append("SELECT B.physical_device_name ");
                sqlCommand.Append(
                    "FROM ( SELECT msdb.dbo.backupset.database_name,  MAX(msdb.dbo.backupset.backup_finish_date) AS last_db_backup_date ");
                sqlCommand.Append("FROM msdb.dbo.backupmediafamily ");
                sqlCommand.Append(
                    "INNER JOIN msdb.dbo.backupset ON msdb.dbo.backupmediafamily.media_set_id = msdb.dbo.backupset.media_set_id ");
                sqlCommand.Append("WHERE msdb..backupset.type = 'D' ");
                sqlCommand.Append("GROUP BY msdb.dbo.backupset.database_name ) AS A ");
                sqlCommand.Append(
                    "LEFT JOIN  ( SELECT msdb.dbo.backupset.database_name, msdb.dbo.backupset.backup_finish_date, msdb.dbo.backupmediafamily.physical_device_name ");
                sqlCommand.Append("FROM msdb.dbo.backupmediafamily ");
                sqlCommand.Append(
                    "INNER JOIN msdb.dbo.backupset ON msdb.dbo.backupmediafamily.media_set_id = msdb.dbo.backupset.media_set_id ");
                sqlCommand.Append("WHERE  msdb..backupset.type = 'D' ) AS B  ");
                sqlCommand.Append(
                    "ON  A.[database_name] = B.[database_name] AND A.[last_db_backup_date] = B.[backup_finish_date] ");

                using (var cmd = SqlConnection.CreateCommand())
                {
                    cmd.CommandTimeout = 3600;
                    cmd.CommandType = CommandType.Text;

                    cmd.CommandText = sqlCommand.ToString();
                    using (var dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.HasRows)
                        {
                            while (dataReader.Read())
                            {
                                // NULL device names produced by the left join are skipped.
                                if (!dataReader.IsDBNull(0))
                                {
                                    dbFileNames.Add(dataReader.GetString(0));
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                dbFileNames.Add(backupFile);
            }

            // Both strings must have been read; otherwise backupSizeInMb stays 0 and the drive
            // check below is skipped.
            if (!string.IsNullOrEmpty(databaseSize) && !string.IsNullOrEmpty(unallocated))
            {
                var tmpArr = databaseSize.Split(' ');
                var spaceArr = unallocated.Split(' ');

                // space value is in KB => convert to MB
                if (tmpArr.Length > 0 && spaceArr.Length > 0)
                {
                    // Takes the number before the first space of each string; e.g. "204800 KB" and
                    // "10240 KB" give (204800 - 10240) / 1024 = 190 MB, truncated by integer
                    // division. A non-numeric prefix makes Convert.ToInt32 throw FormatException.
                    backupSizeInMb = (Convert.ToInt32(tmpArr[0]) - Convert.ToInt32(spaceArr[0])) / 1024;
                }
            }

            if (backupSizeInMb > 0 && drives.Count > 0 && dbFileNames.Count > 0)
            {
                var testDrives = new Dictionary<string, string>();
                foreach (var name in dbFileNames)
                {
                    // UNC paths beginning with \\ have no local drive letter and are not checked.
                    if (!name.StartsWith(@"\\"))
                    {
                        // The drive key is the text before the first colon, e.g. "D" for
                        // "D:\Backups\AF.bak"; only the first path seen for each drive is kept.
                        var index = name.IndexOf(':');
                        if (index > 0)
                        {
                            var drive = name.Substring(0, index);
                            if (!testDrives.ContainsKey(drive))
                            {
                                testDrives.Add(drive, name);
                            }
                        }
                    }
                }
                foreach (var last in testDrives.Keys)
                {
                    foreach (var pair in drives)
                    {
                        // Drive letters match case-insensitively; the first drive with too little
                        // space throws and ends the scan.
                        if (string.Compare(last, pair.Key, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                            pair.Value < backupSizeInMb)
                        {
                            var freeSpaceInMegaBytes = pair.Value;
                            // Data["LastBackup"] carries the backup path on the failing drive, so
                            // the caller can report it.
                            throw new BackupDiskSpaceValidationException(
                                string.Format(
                                    "Backup of {0} requires {1} MB, but only {2} MB are available on the \"{3}\" drive.",
                                    DatabaseName, backupSizeInMb, freeSpaceInMegaBytes, last))
                            {
                                Data =
                                {
                                    {"LastBackup", testDrives[last]}
                                }
                            };
                        }
                    }
                }
            }
        }
    }
}
