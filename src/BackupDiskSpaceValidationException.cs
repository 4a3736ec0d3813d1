/*
 * Thrown by AfDbClient.ValidateBackupDiskSpace when a drive lacks space; catching
 * ValidationException also catches it.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace OSIsoft.Setup.AF
{
    public class BackupDiskSpaceValidationException : ValidationException
    {
        public BackupDiskSpaceValidationException(string message) : base(message)
        {
        }

        public BackupDiskSpaceValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
