/*
 * Reads one registry value from a chosen hive and view, returning defaultValue when the key or the
 * value is absent and the value's text otherwise.
 */
using System;
using Microsoft.Win32;

namespace OSIsoft.Setup.AF
{
    public class RegistryHelper
    {
        private readonly RegistryHive _hive;

        public RegistryHelper(RegistryHive hive)
        {
            _hive = hive;
        }

        public string GetStringValue(RegistryView view, string keyName, string variableName, String defaultValue = null)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(_hive, view))
            {
                using (var subKey = baseKey.OpenSubKey(keyName))
                {
                    if (subKey == null)
                    {
                        return defaultValue;
                    }
                    // A non-string value comes back through ToString; e.g. a DWORD of 5 becomes
                    // "5".
                    var retVal = subKey.GetValue(variableName, defaultValue);
                    return retVal?.ToString();
                }
            }
        }
    }
}
