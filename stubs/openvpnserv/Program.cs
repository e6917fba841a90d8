// Stand-in for openvpnserv.exe, OpenVPN's Windows service wrapper, which can't be had here.
// It registers or removes service OpenVPNService where Windows keeps services:
// HKLM\SYSTEM\CurrentControlSet\Services, in Mono's registry.
using System;
using Microsoft.Win32;

namespace OpenVPNServ
{
    class Program
    {
        const String ServiceName = "OpenVPNService";

        static Int32 Main(string[] args)
        {
            using (RegistryKey services = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                Boolean exists;
                using (RegistryKey service = services.OpenSubKey(ServiceName))
                    exists = service != null;

                if (args.Length > 0 && args[0] == "-install")
                {
                    if (exists)
                    {
                        Console.WriteLine("Error: service " + ServiceName + " already exists");
                        return 1;
                    }
                    // This stub only creates an empty key, whereas the real openvpnserv.exe
                    // registers the service through the Service Control Manager, which also stores
                    // its image path and start type.
                    services.CreateSubKey(ServiceName).Close();
                    Console.WriteLine("Service " + ServiceName + " installed");
                    return 0;
                }
                if (args.Length > 0 && args[0] == "-remove")
                {
                    if (!exists)
                    {
                        Console.WriteLine("Service " + ServiceName + " does not exist");
                        return 1;
                    }
                    services.DeleteSubKeyTree(ServiceName);
                    Console.WriteLine("Service " + ServiceName + " removed");
                    return 0;
                }
                Console.WriteLine("Usage: openvpnserv.exe -install | -remove");
                return 1;
            }
        }
    }
}
