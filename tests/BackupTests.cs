/*
 * Runs AfDbInstall.ValidateForBackup for PIFD against the server StandIn serves, with the drives'
 * free space changed in its data. It checks when the call passes and what its
 * BackupDiskSpaceValidationException reports.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace OSIsoft.Setup.AF.Tests
{
    public class BackupTests
    {
        private static readonly string Server = StandIn.Address;

        /// <summary>
        /// Every drive gets the same free space, so the outcome does not hang on which drive is the
        /// target.
        /// </summary>
        private static void SetFree(XElement data, int megabytes) =>
            data.Elements("drive").ToList().ForEach(drive => drive.SetAttributeValue("free", megabytes));

        [Fact]
        public void EnoughSpaceOrUncTargetPasses()
        {
            StandIn.Serve(data => { });
            AfDbInstall.ValidateForBackup("PIFD", Server, null);

            // With only 10 MB free, a UNC target still passes, so no drive space check fails for
            // it.
            StandIn.Serve(data => SetFree(data, 10));
            AfDbInstall.ValidateForBackup("PIFD", Server, @"\\host\share\PIFD.bak");
        }

        [Fact]
        public void TargetDriveShortOfSpaceThrows()
        {
            // The older full backup on C is not a target, so only D is reported.
            StandIn.Serve(data => SetFree(data, 500));
            // An empty target is checked against the drive of PIFD's latest full backup, and that
            // backup's device path is what the exception carries.
            var e = Assert.Throws<BackupDiskSpaceValidationException>(() => AfDbInstall.ValidateForBackup("PIFD", Server, ""));
            Assert.Equal("Backup of PIFD requires 976 MB, but only 500 MB are available on the \"D\" drive.", e.Message);
            Assert.Equal(@"D:\Backup\PIFD.bak", e.Data["LastBackup"]);

            // A given target's drive letter is reported as written (lower case here), and the
            // target itself is the reported path.
            e = Assert.Throws<BackupDiskSpaceValidationException>(() => AfDbInstall.ValidateForBackup("PIFD", Server, @"c:\New\PIFD.bak"));
            Assert.Equal("Backup of PIFD requires 976 MB, but only 500 MB are available on the \"c\" drive.", e.Message);
            Assert.Equal(@"c:\New\PIFD.bak", e.Data["LastBackup"]);
        }
    }
}
