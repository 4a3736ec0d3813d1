/*
 * Loads an AF service .config file once and pulls the server and database values out of its
 * connectString setting. The constructor keeps only that setting's text, and TryGetServer and
 * TryGetDatabase both parse it with ParseConnectString. The static finders only resolve the file
 * path and return null when the folder or file is missing.
 */
using System;
using System.IO;
using System.Xml;
using OSIsoft.Setup.AF.ExtensionMethods;

namespace OSIsoft.Setup.AF
{
    public class AfServiceConfig
    {
        /// <summary>
        /// Null when the connectString entry or its value attribute is absent; ParseConnectString
        /// treats null as empty, so both Try methods then return false.
        /// </summary>
        private readonly string _connectString;

        #region Public Interface

        public AfServiceConfig(string filepath)
        {
            var xmldoc = new XmlDocument();
            // Load throws if the file is missing or is not well-formed XML, so construction fails.
            xmldoc.Load(filepath);
            var connectString = xmldoc.SelectSingleNode("configuration/appSettings/add[@key='connectString']");
            _connectString = connectString?.Attributes?["value"]?.Value;
        }

        public static string FindConfigFile(string installationPath)
        {
            if (installationPath == null)
            {
                // A null path throws here, whereas FindConfigFilePre26 passes a missing registry
                // path on to FindConfigFileInternal, which returns null.
                throw new NullReferenceException(nameof(installationPath));
            }
            return FindConfigFileInternal(installationPath);
        }

        public static String FindConfigFilePre26()
        {
            return FindConfigFileInternal(AfPathsPre26.GetExistingInstallationPath());
        }

        public bool TryGetServer(out String searchResult)
        {
            if (!ParseConnectString("server", out searchResult))
            {
                return false;
            }
            try
            {
                // If formatting throws, the method returns false and the out value keeps the
                // unformatted parsed text.
                searchResult = searchResult.OsiFormatSqlStr();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool TryGetDatabase(out String searchResult)
        {
            return ParseConnectString("database", out searchResult);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Finds the first case-insensitive occurrence of searchText anywhere in the string, skips
        /// to the next '=', and returns the trimmed text up to the next ';' or the end. Example:
        /// "server=SQL01;database=PIFD" gives "SQL01" for "server" and "PIFD" for "database".
        /// </summary>
        private bool ParseConnectString(string searchText, out string searchResult)
        {
            var result = false;
            searchResult = "";
            var connectString = _connectString ?? "";
            connectString = connectString.Trim();
            // When the text is absent IndexOf gives -1, so retVal becomes searchText.Length - 1
            // and fails the check below.
            var retVal = connectString.ToLower().IndexOf(searchText.ToLower()) + searchText.Length;
            if (retVal >= searchText.Length && retVal <= connectString.Length)
            {
                connectString = connectString.Substring(retVal, connectString.Length - retVal);
                connectString = connectString.Trim();
                searchText = "=";
                retVal = connectString.IndexOf(searchText.ToLower()) + searchText.Length;
                if (retVal >= searchText.Length && retVal <= connectString.Length)
                {
                    connectString = connectString.Substring(retVal, connectString.Length - retVal);
                    connectString = connectString.Trim();
                    retVal = connectString.IndexOf(";", StringComparison.Ordinal);
                    if (retVal >= 0 && retVal <= connectString.Length)
                    {
                        connectString = connectString.Substring(0, retVal);
                        connectString = connectString.Trim();
                        result = true;
                        searchResult = connectString;
                    }
                    else if (retVal < 0)
                    {
                        // With no ';' after the value, the rest of the string is the value.
                        result = true;
                        searchResult = connectString.Trim();
                    }
                }
            }
            return result;
        }

        private static string FindConfigFileInternal(String installationPath)
        {
            if (installationPath == null)
            {
                return null;
            }
            var configFileName = Path.Combine(installationPath, "AFService.exe.config");
            if (File.Exists(configFileName))
            {
                return configFileName;
            }
            return null;
        }
        #endregion
    }
}
