/*
 * Prints what this host offers an AF server setup: the SQL Server instances, the PIHOME paths, the
 * installation path, the server and database in the service config file, and whether the installed
 * Excel is supported. It then runs the AfDbInstall install and backup validations against the
 * server in args[0] and the database in args[1], each through Check.
 */
using System;
using System.ComponentModel.DataAnnotations;
using OSIsoft.Setup.AF;

namespace Example
{
    /// <summary>
    /// A setup program's part: the checks before an install or a backup of the AF database.
    /// Usage: mono Example.exe SQLSERVER AFDATABASE [BACKUPFILE]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Prints the title with the check's result, or with the message of a ValidationException,
        /// so the backup check still runs after a failed install check; any other exception ends
        /// Main.
        /// </summary>
        private static void Check(string title, Func<object> check)
        {
            try
            {
                Console.WriteLine(title + ": " + check());
            }
            catch (ValidationException e)
            {
                Console.WriteLine(title + ": " + e.Message);
            }
        }

        public static void Main(string[] args)
        {
            Console.WriteLine("SQL Server instances: " + string.Join(", ", AfSqlServer.GetSqlSrvInstances()));
            Console.WriteLine("PIHOME (pipc.ini): " + AfPaths.GetPIHomePath());
            Console.WriteLine("PIHOME64 (registry): " + AfPaths.GetPIHome64Path());
            var installationPath = AfPaths.GetExistingInstallationPath();
            Console.WriteLine("Installation path: " + installationPath);
            // Without an installation path, or when FindConfigFile finds nothing there,
            // FindConfigFilePre26 is tried.
            var configFile = (installationPath == null ? null : AfServiceConfig.FindConfigFile(installationPath)) ??
                             AfServiceConfig.FindConfigFilePre26();
            if (configFile != null)
            {
                var config = new AfServiceConfig(configFile);
                // The Try results are not checked, so the line is printed whether or not each
                // value was found.
                config.TryGetServer(out var server);
                config.TryGetDatabase(out var database);
                Console.WriteLine($"Config file {configFile}: server {server}, database {database}");
            }
            var excelOk = ClientCommon.CheckExcelVersion(out var excelVersion);
            Console.WriteLine($"Excel version {excelVersion}: " + (excelOk ? "supported" : "not supported"));
            Check("Install check, schema version", () => AfDbInstall.ValidateForInstall(true, args[1], args[0]));
            Check("Backup check", () =>
            {
                AfDbInstall.ValidateForBackup(args[1], args[0], args.Length > 2 ? args[2] : null);
                // ValidateForBackup returns nothing, so reaching this line means it threw no
                // exception.
                return "enough disk space";
            });
        }
    }
}
