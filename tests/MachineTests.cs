/*
 * Tests machine lookups against a fresh temporary folder and an emptied Mono registry, which the
 * TempFolderTest base constructor prepares before this constructor runs. The PI home path is read
 * from a pipc.ini file found through WINDIR, SQL Server instances are read from service keys, and
 * the Excel version is read from the file version of an Excel.exe that Office InstallRoot keys
 * point at. Tests run one at a time because they share the registry and the environment variable.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace OSIsoft.Setup.AF.Tests
{
    public class MachineTests : TempFolderTest
    {
        public MachineTests()
        {
            // WINDIR is process-wide, so each test's constructor points it at its own folder,
            // where the pipc.ini lookups find the written file.
            Environment.SetEnvironmentVariable("WINDIR", Folder);
        }

        [Fact]
        public void PIHomePathComesFromPipcIni()
        {
            // The key is expected only in the pipc section, matched case-insensitively and
            // trimmed, with a backslash appended: " /opt/pipc " gives "/opt/pipc\".
            File.WriteAllText(Path.Combine(Folder, "pipc.ini"), "[Other]\nPIHOME=/wrong\n[pipc]\n pihome = /opt/pipc \n");
            Assert.Equal(@"/opt/pipc\", AfPaths.GetPIHomePath());
        }

        [Fact]
        public void PIHomePathIsNullWithoutKeyOrFile()
        {
            Assert.Null(AfPaths.GetPIHomePath());
            // PIHOME outside the pipc section must not count.
            File.WriteAllText(Path.Combine(Folder, "pipc.ini"), "[PIPC]\nPIDATA=/opt/data\n[Other]\nPIHOME=/wrong\n");
            Assert.Null(AfPaths.GetPIHomePath());
        }

        [Fact]
        public void SqlServerInstancesComeFromServices()
        {
            Assert.Empty(AfSqlServer.GetSqlSrvInstances());

            // Only the two MSSQL services become instances: MSSQLSERVER gives the bare machine
            // name, listed first, and MSSQL$SQLEXPRESS gives machine\SQLEXPRESS.
            foreach (var service in new[] {@"MSSQL$SQLEXPRESS", "Spooler", "MSSQLSERVER"})
            {
                TestRegistry.Set(@"SYSTEM\CurrentControlSet\Services\" + service, "Start", "2");
            }
            var instances = AfSqlServer.GetSqlSrvInstances();
            Assert.Equal(2, instances.Count);
            Assert.Equal(Environment.MachineName, instances[0]);
            Assert.Equal(Environment.MachineName + @"\SQLEXPRESS", instances[1], StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compiles an empty program whose file version is the given string, so the version check
        /// has a real file to read.
        /// </summary>
        private void InstallExcel(int major, string version)
        {
            var folder = Path.Combine(Folder, version);
            Directory.CreateDirectory(folder);
            var options = new CompilerParameters {GenerateExecutable = true, OutputAssembly = Path.Combine(folder, "Excel.exe")};
            var source = "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")] class Excel { static void Main() {} }";
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.Empty(result.Errors);
            TestRegistry.Set($@"SOFTWARE\Microsoft\Office\{major}.0\Excel\InstallRoot", "Path", folder);
        }

        [Fact]
        public void ExcelVersionChecksBuildOfMinimumMajor()
        {
            Assert.False(ClientCommon.CheckExcelVersion(out var version));
            Assert.Equal(0, version);

            InstallExcel(14, "14.0.6029.1000");
            // Build 6029 of major 14 fails while build 7015 passes, so the minimum build lies
            // between them; with 15 also present, the higher major is reported.
            Assert.False(ClientCommon.CheckExcelVersion(out version));
            Assert.Equal(14, version);

            InstallExcel(15, "15.0.4420.1017");
            Assert.True(ClientCommon.CheckExcelVersion(out version));
            Assert.Equal(15, version);

            TestRegistry.Reset();
            InstallExcel(14, "14.0.7015.1000");
            Assert.True(ClientCommon.CheckExcelVersion(out version));
            Assert.Equal(14, version);
        }
    }
}
