using System;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OSIsoft.Setup.AF.Tests
{
    /// <summary>
    /// Writes HKLM keys into Mono's registry under MONO_REGISTRY_PATH, which the test command
    /// points at a temporary folder; each test starts from empty SOFTWARE and SYSTEM keys.
    /// </summary>
    internal static class TestRegistry
    {
        public static void Reset()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                throw new InvalidOperationException("MONO_REGISTRY_PATH must name a temporary folder.");
            }
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
        }

        public static void Set(string keyName, string valueName, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(valueName, value);
            }
        }
    }
}
