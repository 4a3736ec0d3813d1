using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace OSIsoft.Setup.AF.Tests
{
    public class ConfigAndPathTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ConfigAndPathTests()
        {
            TestRegistry.Reset();
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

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
            var path = WriteConfig(_folder, "Persist Security Info=False;Integrated Security=SSPI;server=localhost\\SQL1;Database = PIFD ;Application Name=AF");
            Assert.Equal(path, AfServiceConfig.FindConfigFile(_folder));

            var config = new AfServiceConfig(path);
            Assert.True(config.TryGetServer(out var server));
            Assert.Equal(Environment.MachineName + @"\SQL1", server);
            Assert.True(config.TryGetDatabase(out var database));
            Assert.Equal("PIFD", database);
        }

        [Fact]
        public void AbsentKeyOrBadServerGivesFalse()
        {
            var config = new AfServiceConfig(WriteConfig(_folder, "Server=HOST"));
            Assert.True(config.TryGetServer(out var server));
            Assert.Equal("HOST", server);
            Assert.False(config.TryGetDatabase(out _));

            Assert.False(new AfServiceConfig(WriteConfig(_folder, "Server HOST")).TryGetServer(out _));
            Assert.False(new AfServiceConfig(WriteConfig(_folder, "Database=PIFD")).TryGetServer(out _));
        }

        [Fact]
        public void FindConfigFileErrors()
        {
            Assert.Null(AfServiceConfig.FindConfigFile(_folder));
            Assert.Throws<NullReferenceException>(() => AfServiceConfig.FindConfigFile(null));
            Assert.Null(AfServiceConfig.FindConfigFilePre26());
        }

        [Fact]
        public void Pre26RegistryValuesFindTheConfigFile()
        {
            var path = WriteConfig(_folder, "server=SRV;database=PIFD");
            TestRegistry.Set(@"SOFTWARE\PISystem\AF Server", "CurrentInstallationPath", _folder);
            TestRegistry.Set(@"SOFTWARE\PISystem\AF Server\InstallData", "FDSQLDBSERVER", "SRV");
            TestRegistry.Set(@"SOFTWARE\PISystem\AF Server\InstallData", "FDSQLDBNAME", "PIFD");

            Assert.Equal(_folder + @"\", AfPathsPre26.GetExistingInstallationPath());
            Assert.Equal("SRV", AfPathsPre26.GetFdSqlDbServer());
            Assert.Equal("PIFD", AfPathsPre26.GetFdSqlDbName());
            Assert.Equal(path, Path.GetFullPath(AfServiceConfig.FindConfigFilePre26()));
        }

        [Fact]
        public void PIHome64PathGivesInstallationPath()
        {
            TestRegistry.Set(@"SOFTWARE\PISystem", "PIHOME", _folder);
            WriteConfig(Path.Combine(_folder, "AF"), "server=SRV");

            Assert.Equal(_folder + @"\", AfPaths.GetPIHome64Path());
            Assert.Equal(_folder + @"\AF\", AfPaths.GetExistingInstallationPath());
            Assert.NotNull(AfServiceConfig.FindConfigFile(AfPaths.GetExistingInstallationPath()));
        }

        [Fact]
        public void MissingRegistryValuesGiveNullOrDefault()
        {
            Assert.Null(AfPaths.GetPIHome64Path());
            Assert.Throws<ArgumentNullException>(() => AfPaths.GetExistingInstallationPath());
            Assert.Null(AfPathsPre26.GetExistingInstallationPath());
            Assert.Null(AfPathsPre26.GetFdSqlDbName());

            TestRegistry.Set(@"SOFTWARE\PISystem", "Other", "x");
            var helper = new RegistryHelper(RegistryHive.LocalMachine);
            Assert.Equal("dflt", helper.GetStringValue(RegistryView.Registry64, @"SOFTWARE\PISystem", "PIHOME", "dflt"));
            Assert.Equal("dflt", helper.GetStringValue(RegistryView.Registry64, @"SOFTWARE\Missing", "PIHOME", "dflt"));
        }
    }
}
