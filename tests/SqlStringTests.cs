/*
 * Tests string extensions that turn SQL Server names into machine or machine\instance form, reject
 * semicolons and keep exactly one trailing backslash.
 */
using System;
using OSIsoft.Setup.AF.ExtensionMethods;
using Xunit;

namespace OSIsoft.Setup.AF.Tests
{
    public class SqlStringTests
    {
        private static readonly string Machine = Environment.MachineName;

        [Fact]
        public void OsiFormatSqlStrNormalisesShorthands()
        {
            // Input is trimmed, and both localhost and "." become the machine name.
            Assert.Equal(Machine + @"\SQL1", " localhost\\SQL1 ".OsiFormatSqlStr());
            Assert.Equal(Machine, ".".OsiFormatSqlStr());
            Assert.Equal(Machine, @".\.".OsiFormatSqlStr());
            // Default-instance names and a "." instance collapse to the server alone, while
            // SQLEXPRESS alone becomes a named instance in lower case.
            Assert.Equal(Machine, "mssqlserver".OsiFormatSqlStr());
            Assert.Equal(Machine + @"\sqlexpress", "SQLEXPRESS".OsiFormatSqlStr());
            Assert.Equal(Machine + @"\INST", @". \ INST".OsiFormatSqlStr());
            Assert.Equal("SRV", @"SRV\.".OsiFormatSqlStr());
            Assert.Equal(@"SRV\INST", @"SRV \ INST".OsiFormatSqlStr());
            // Names with two backslashes pass through unchanged.
            Assert.Equal(@"A\B\C", @"A\B\C".OsiFormatSqlStr());
            Assert.Equal("", "".OsiFormatSqlStr());
        }

        [Fact]
        public void OsiFormatSqlStrRejectsSemicolonAndNull()
        {
            // The message quotes the whole rejected input.
            var e = Assert.Throws<SqlUrlValidationException>(() => "srv;database=x".OsiFormatSqlStr());
            Assert.Contains("\"srv;database=x\"", e.Message);
            Assert.Throws<NullReferenceException>(() => ((string)null).OsiFormatSqlStr());
        }

        [Fact]
        public void EnsureTrailingBackslashKeepsOne()
        {
            // Several trailing backslashes collapse to one.
            Assert.Equal(@"C:\PI\", @"C:\PI\\".EnsureTrailingBackslash());
            Assert.Equal(@"C:\PI\", @"C:\PI".EnsureTrailingBackslash());
        }
    }
}
