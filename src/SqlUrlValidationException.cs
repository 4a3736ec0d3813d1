/*
 * A ValidationException subtype with only pass-through constructors; catching ValidationException
 * also catches it.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace OSIsoft.Setup.AF
{
    public class SqlUrlValidationException : ValidationException
    {
        public SqlUrlValidationException(string message) : base(message)
        {
        }

        public SqlUrlValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
