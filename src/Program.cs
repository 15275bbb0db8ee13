using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbDriverTool
{
    static class Program
    {
        static int Main(string[] args)
        {
            var drivers = new List<UniversalUsbDriver>();
            UniversalUsbDriver.LoadFromDriversSubdirectory(drivers);
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: UsbDriverTool <driver name> <device instance ID>");
                Console.WriteLine("Drivers: " + string.Join(", ", drivers.Select(d => d.UniversalDriverName)));
                return 0;
            }

            using (var deviceSet = new DeviceInformationSet())
            {
                var device = deviceSet.TryLookupDeviceById(args[1]);
                if (device == null)
                {
                    Console.WriteLine("Cannot find " + args[1]);
                    return 1;
                }
                drivers.First(d => d.UniversalDriverName == args[0]).DoInstallForDevice(new DeviceRecord { Device = device });
            }
            Console.WriteLine("The driver is installed.");
            return 0;
        }
    }
}
