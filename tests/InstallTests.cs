/*
 * Drives AfDbInstall.ValidateForInstall against the server StandIn serves, changing its data
 * before each call. It checks the schema version returned, the role rules with the first argument
 * true or false, and the message each failed check throws.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Xml.Linq;
using Xunit;

namespace OSIsoft.Setup.AF.Tests
{
    public class InstallTests
    {
        private static readonly string Server = StandIn.Address;

        [Fact]
        public void ExistingDatabaseThatPassesGivesItsSchemaVersion()
        {
            StandIn.Serve(data => { });
            // The database is found in any letter case, and the result is PIFD's schema version
            // from the data.
            Assert.Equal(210000058, AfDbInstall.ValidateForInstall(true, "pifd", Server));
        }

        [Fact]
        public void MissingDatabaseNeedsSysadminOnlyForScripts()
        {
            StandIn.Serve(data => { });
            // A database that does not exist gives 0.
            Assert.Equal(0, AfDbInstall.ValidateForInstall(true, "NewDb", Server));

            // With only dbcreator as server role, the call passes with false but throws the
            // sysadmin message with true.
            StandIn.Serve(data => data.SetAttributeValue("roles", "dbcreator"));
            Assert.Equal(0, AfDbInstall.ValidateForInstall(false, "NewDb", Server));
            var e = Assert.Throws<ValidationException>(() => AfDbInstall.ValidateForInstall(true, "NewDb", Server));
            Assert.Equal("The currently logged in user is not 'sysadmin' for " + Server + ".", e.Message);
        }

        /// <summary>
        /// Serves the changed data and expects a ValidationException whose message starts with the
        /// given text; the rest of the message is not compared.
        /// </summary>
        private static void AssertFails(Action<XElement> change, string message)
        {
            StandIn.Serve(change);
            var e = Assert.Throws<ValidationException>(() => AfDbInstall.ValidateForInstall(true, "PIFD", Server));
            Assert.StartsWith(message, e.Message);
        }

        [Fact]
        public void EachFailedCheckThrowsItsMessage()
        {
            // Each change breaks one check: SQL Server version below 12.0.6024.0, schema above
            // 210000060, collation differing from model, compatibility below 120, no db_owner
            // role.
            AssertFails(data => data.SetAttributeValue("version", "12.0.5000.0"),
                "Unsupported Microsoft SQL Server Version. Mininum version: 12.0.6024.0, Actual version: 12.0.5000.0");
            AssertFails(data => data.Database("PIFD").SetAttributeValue("schema", "210000061"),
                "The existing AF SQL Database version (210000061) is newer than this AF SQL Database installation (210000060).");
            AssertFails(data => data.Database("PIFD").SetAttributeValue("collation", "Latin1_General_CS_AS"),
                "The collation of the Asset Database does not match the collation of the Master database.");
            AssertFails(data => data.Database("PIFD").SetAttributeValue("compatibility", "110"),
                "The database compatibility level must be set to 'SQL Server 2014 (120)' or later for this installation " +
                "to continue. Update the database compatibility level for database 'PIFD'");
            AssertFails(data => data.Database("PIFD").SetAttributeValue("roles", "db_datareader"),
                "The currently logged in user is not a db_owner for database PIFD.");
        }

        [Fact]
        public void DbOwnerIsNotNeededWithoutScripts()
        {
            // With no roles attribute, IS_MEMBER answers 0 for every role, yet the call with false
            // still passes.
            StandIn.Serve(data => data.Database("PIFD").SetAttributeValue("roles", null));
            Assert.Equal(210000058, AfDbInstall.ValidateForInstall(false, "PIFD", Server));
        }

        [Fact]
        public void NoServerThrowsOpenDatabaseValidationException()
        {
            // Port 1 on loopback has no listener, so opening fails, and the message starts with
            // the server as given.
            var e = Assert.Throws<OpenDatabaseValidationException>(() => AfDbInstall.ValidateForInstall(true, "PIFD", "127.0.0.1,1"));
            Assert.StartsWith("Failed to open a connection to SQL Database: 127.0.0.1,1. ", e.Message);
        }
    }
}
