/*
 * Runs the process as a Windows service hosting Service1.
 */
using System.ServiceProcess;

namespace Pelrarel.Service
{
    internal static class Program
    {
        private static void Main()
        {
            // ServiceBase.Run blocks until the service control manager stops every service passed.
            ServiceBase.Run(new ServiceBase[] { new Service1() });
        }
    }
}
