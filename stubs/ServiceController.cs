// Stand-in for the Windows service manager behind System.ServiceProcess.ServiceController, whose
// package throws PlatformNotSupportedException off Windows: it lists the services registered
// with it, none unless a caller registers one.
using System.Collections.Generic;

namespace System.ServiceProcess
{
    public sealed class ServiceController
    {
        private static readonly List<ServiceController> Registered = new List<ServiceController>();

        public string ServiceName { get; }

        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
        }

        public static void Register(string serviceName)
        {
            lock (Registered) Registered.Add(new ServiceController(serviceName));
        }

        public static ServiceController[] GetServices()
        {
            lock (Registered) return Registered.ToArray();
        }
    }
}
