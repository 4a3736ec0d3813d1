// Stand-in for System.ServiceProcess.ServiceController, whose GetServices Mono does not implement on
// Linux. The services are the subkeys of HKLM\SYSTEM\CurrentControlSet\Services, where Windows
// records them, read from the registry.
using System.Linq;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public static ServiceController[] GetServices()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                return (services?.GetSubKeyNames() ?? new string[0]).Select(name => new ServiceController(name)).ToArray();
            }
        }
    }
}
