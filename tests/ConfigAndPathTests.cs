/*
 * Tests how AfServiceConfig reads server and database from the connectString setting of an
 * AFService.exe.config. It also tests how AfPaths, AfPathsPre26 and RegistryHelper find paths and
 * values in the registry. Config files are written into Folder from TempFolderTest, and registry
 * values are set through TestRegistry.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace OSIsoft.Setup.AF.Tests
{
    public class ConfigAndPathTests : TempFolderTest
    {
        /// <summary>
        /// Writes a config file holding only the connectString setting, creating the folder first,
        /// and returns the file's path.
        /// </summary>
        private string WriteConfig(string folder, string connectString)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "AFService.exe.config");
            File.WriteAllText(path, "<configuration><appSettings><add key=\"connectString\" value=\"" + connectString +
                                    "\" /></appSettings></configuration>");
            return path;
        }

        [Fact]
        public void ConfigFileGivesServerAndDatabase()
        {
            // Keys in mixed case and spaces around Database and its value must still give PIFD,
            // and the other keys are ignored.
            var path = WriteConfig(Folder, "Persist Security Info=False;Integrated Security=SSPI;server=localhost\\SQL1;Database = PIFD ;Application Name=AF");
            Assert.Equal(path, AfServiceConfig.FindConfigFile(Folder));

            var config = new AfServiceConfig(path);
            Assert.True(config.TryGetServer(out var server));
            // localhost in the server is replaced by this machine's name, while the instance name
            // is kept.
            Assert.Equal(Environment.MachineName + @"\SQL1", server);
            Assert.True(config.TryGetDatabase(out var database));
            Assert.Equal("PIFD", database);
        }

        [Fact]
        public void AbsentKeyOrBadServerGivesFalse()
        {
            var config = new AfServiceConfig(WriteConfig(Folder, "Server=HOST"));
            Assert.True(config.TryGetServer(out var server));
            Assert.Equal("HOST", server);
            Assert.False(config.TryGetDatabase(out _));

            // A setting without '=' yields no server, as does a connect string that has only a
            // database.
            Assert.False(new AfServiceConfig(WriteConfig(Folder, "Server HOST")).TryGetServer(out _));
            var path = WriteConfig(Folder, "Database=PIFD");
            Assert.False(new AfServiceConfig(path).TryGetServer(out _));

            // A file without appSettings, and a connectString entry without a value, both give
            // false rather than throwing.
            File.WriteAllText(path, "<configuration />");
            Assert.False(new AfServiceConfig(path).TryGetServer(out _));
            File.WriteAllText(path, "<configuration><appSettings><add key=\"connectString\" /></appSettings></configuration>");
            Assert.False(new AfServiceConfig(path).TryGetDatabase(out _));
        }

        [Fact]
        public void FindConfigFileErrors()
        {
            Assert.Null(AfServiceConfig.FindConfigFile(Folder));
            // A null folder throws NullReferenceException, not an argument exception.
            Assert.Throws<NullReferenceException>(() => AfServiceConfig.FindConfigFile(null));
            // No registry values are set in this test, so the FindConfigFilePre26 lookup finds
            // nothing.
            Assert.Null(AfServiceConfig.FindConfigFilePre26());
        }

        [Fact]
        public void Pre26RegistryValuesFindTheConfigFile()
        {
            var path = WriteConfig(Folder, "server=SRV;database=PIFD");
            TestRegistry.Set(@"SOFTWARE\PISystem\AF Server", "CurrentInstallationPath", Folder);
            TestRegistry.Set(@"SOFTWARE\PISystem\AF Server\InstallData", "FDSQLDBSERVER", "SRV");
            TestRegistry.Set(@"SOFTWARE\PISystem\AF Server\InstallData", "FDSQLDBNAME", "PIFD");

            // The returned installation path gains a trailing backslash.
            Assert.Equal(Folder + @"\", AfPathsPre26.GetExistingInstallationPath());
            Assert.Equal("SRV", AfPathsPre26.GetFdSqlDbServer());
            Assert.Equal("PIFD", AfPathsPre26.GetFdSqlDbName());
            // Compared after Path.GetFullPath, so only the file named must match, not the way the
            // path is written.
            Assert.Equal(path, Path.GetFullPath(AfServiceConfig.FindConfigFilePre26()));
        }

        [Fact]
        public void PIHome64PathGivesInstallationPath()
        {
            TestRegistry.Set(@"SOFTWARE\PISystem", "PIHOME", Folder);
            WriteConfig(Path.Combine(Folder, "AF"), "server=SRV");

            Assert.Equal(Folder + @"\", AfPaths.GetPIHome64Path());
            // The installation path is the AF subfolder of PIHOME, which here holds a config file.
            Assert.Equal(Folder + @"\AF\", AfPaths.GetExistingInstallationPath());
            Assert.NotNull(AfServiceConfig.FindConfigFile(AfPaths.GetExistingInstallationPath()));
        }

        [Fact]
        public void MissingRegistryValuesGiveNullOrDefault()
        {
            Assert.Null(AfPaths.GetPIHome64Path());
            Assert.Null(AfPaths.GetExistingInstallationPath());
            Assert.Null(AfPathsPre26.GetExistingInstallationPath());
            Assert.Null(AfPathsPre26.GetFdSqlDbName());

            TestRegistry.Set(@"SOFTWARE\PISystem", "Other", "x");
            var helper = new RegistryHelper(RegistryHive.LocalMachine);
            // The key exists but lacks PIHOME, so the given default comes back, just as it does
            // below for a key that is missing.
            Assert.Equal("dflt", helper.GetStringValue(RegistryView.Registry64, @"SOFTWARE\PISystem", "PIHOME", "dflt"));
            Assert.Equal("dflt", helper.GetStringValue(RegistryView.Registry64, @"SOFTWARE\Missing", "PIHOME", "dflt"));
        }
    }
}
