using System;
using System.IO;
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

    /// <summary>Gives each test a temporary folder and an empty test registry.</summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected TempFolderTest()
        {
            TestRegistry.Reset();
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
