/*
 * Normalises strings for setup: directory paths get exactly one trailing backslash, and a SQL
 * Server name typed by a user is reduced to a plain server or server\instance form. The SQL
 * routine works in order: trim the input, reject semicolons, replace "localhost" with the local
 * machine name, map a few whole-string local shorthands to that name, and finally rebuild any
 * two-part server\instance value.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace OSIsoft.Setup.AF.ExtensionMethods
{
    public static class StringExtensionHelpers
    {
        /// <summary>
        /// Extension method to ensure the presence of a single trailing backslash.
        /// </summary>
        /// <remarks>
        /// Useful for directory paths
        /// </remarks>
        public static string EnsureTrailingBackslash(this string path)
        {
            // TrimEnd strips every trailing backslash before one is added back, so "C:\Temp\\" and
            // "C:\Temp" both become "C:\Temp\", and an empty string becomes "\".
            return path.TrimEnd('\\') + "\\";
        }

        /// <summary>
        /// Null input throws and empty input is returned as is. Parts that are not replaced keep
        /// their original casing.
        /// </summary>
        public static string OsiFormatSqlStr(this string serverUrlInputString)
        {
            if (serverUrlInputString == null)
            {
                throw new NullReferenceException("serverUrlInputString");
            }

            if (String.IsNullOrEmpty(serverUrlInputString))
            {
                return serverUrlInputString;
            }

            var tempString = serverUrlInputString.Trim();
            var machineName = Environment.MachineName;

            if (tempString.Contains(";"))
            {
                // The check runs on the trimmed text, but the message quotes the untrimmed input.
                throw new SqlUrlValidationException("Invalid character \";\" detected in URL: \"" + serverUrlInputString + "\". Semicolon-delimeted connection strings are not supported.");
            }

            if (tempString.ToLower().Contains("localhost"))
            {
                // Every occurrence is replaced regardless of case, so on a machine named PC1,
                // "LocalHost\Inst" becomes "PC1\Inst".
                tempString = Regex.Replace(tempString, "localhost", match => machineName, RegexOptions.IgnoreCase);
            }

            // These tests match the whole string only. ".", ".\", ".\.", "PC1\." and "MSSQLServer"
            // all become "PC1", while "SQLEXPRESS" becomes "PC1\sqlexpress".
            if (String.Compare(tempString, ".", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                tempString = machineName;
            }
            else if (String.Compare(tempString, @".\", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                tempString = machineName;
            }
            else if (String.Compare(tempString, @".\.", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                tempString = machineName;
            }
            else if (String.Compare(tempString, machineName + @"\.", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                tempString = machineName;
            }
            else if (String.Compare(tempString, "MSSQLServer", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                tempString = machineName;
            }
            else if (String.Compare(tempString, "SQLEXPRESS", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                tempString = machineName + "\\sqlexpress";
            }

            // Only values with exactly two parts are rebuilt, with each part trimmed. For example,
            // " . \ Inst" becomes "PC1\Inst" and "srv\." becomes "srv". Values with three or more
            // parts are returned unchanged.
            if (tempString.Contains("\\"))
            {
                var tempPartition = tempString.Split('\\');

                if (tempPartition.Length == 2)
                {
                    var servernameportion = tempPartition[0].Trim();
                    var instanceportion = tempPartition[1].Trim();

                    if (String.Compare(servernameportion, ".", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        tempString = machineName + "\\" + instanceportion;
                    }
                    else if (String.Compare(instanceportion, ".", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        tempString = servernameportion;
                    }
                    else
                    {
                        tempString = servernameportion + "\\" + instanceportion;
                    }
                }
            }

            return tempString;
        }
    }
}
