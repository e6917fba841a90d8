// Stand-in for subinacl.exe, Microsoft's SubInACL tool, which can't be had here.
// It takes only /SERVICE <name> /GRANT=<account>=<access>, and keeps the grant in the
// service's subkey Security under HKLM\SYSTEM\CurrentControlSet\Services, in Mono's registry.
using System;
using Microsoft.Win32;

namespace SubInACL
{
    class Program
    {
        static Int32 Main(string[] args)
        {
            String ServiceName = args[1];
            // Only this argument order is read; SubInACL takes other forms too.
            String[] Grant = args[2].Substring("/GRANT=".Length).Split('=');

            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, true))
            {
                if (service == null)
                {
                    Console.Error.WriteLine("Error: service " + ServiceName + " does not exist");
                    return 1;
                }
                using (RegistryKey security = service.CreateSubKey("Security"))
                    security.SetValue(Grant[0], Grant[1]);
            }
            Console.WriteLine(ServiceName + " : " + Grant[0] + " granted access " + Grant[1]);
            return 0;
        }
    }
}
