// Stand-in face of the tablets behind the native connectivity library stand-in (ss_conn_lib2.c):
// whoever plays the tablet plugs one in, unplugs it and reads what the library has open.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Devices.Enumeration;

namespace Stubs
{
    public static class Tablets
    {
        private const string ConnectivityLibrary = "ss_conn_lib2.dll";
        private static readonly Dictionary<string, string> InstanceIds = new Dictionary<string, string>();

        [DllImport(ConnectivityLibrary)]
        private static extern int SimPlugIn(string suid, string devicePath, string serialNumber, string modelName);

        [DllImport(ConnectivityLibrary)]
        private static extern int SimUnplug(string suid);

        [DllImport(ConnectivityLibrary)]
        private static extern int SimOpened(int[] ports, int max, out int devices, out int stacks);

        /// <summary>
        /// Plugs in a tablet: Windows lists its USB interface (name, instance id), the library its
        /// device info.
        /// </summary>
        public static bool PlugIn(string name, string instanceId, string suid, string devicePath, string serialNumber, string modelName)
        {
            if (SimPlugIn(suid, devicePath, serialNumber, modelName) != 0)
            {
                return false;
            }

            InstanceIds[suid] = instanceId;
            DeviceInformation.Attach(name, instanceId);
            return true;
        }

        /// <summary>
        /// Unplugs a tablet; the library notifies every registered callback of the removal.
        /// </summary>
        public static bool Unplug(string suid)
        {
            if (InstanceIds.Remove(suid, out var instanceId))
            {
                DeviceInformation.Detach(instanceId);
            }

            return SimUnplug(suid) == 0;
        }

        /// <summary>
        /// The ports with an open connection, and how many devices and stacks are open.
        /// </summary>
        public static (int[] Ports, int Devices, int Stacks) Opened()
        {
            var ports = new int[64];
            var count = SimOpened(ports, ports.Length, out var devices, out var stacks);
            return (ports.Take(count).ToArray(), devices, stacks);
        }
    }
}
