/*
 * Thrown by AfSqlClient.Open when the SQL connection cannot be opened; it derives from
 * ValidationException.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace OSIsoft.Setup.AF
{
    public class OpenDatabaseValidationException : ValidationException
    {
        public OpenDatabaseValidationException(string message) : base(message)
        {
        }

        public OpenDatabaseValidationException(string message, Exception innerException) : base(message,
            innerException)
        {
        }
    }
}
