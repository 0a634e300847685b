// Stands in for the maker's library RennoLix.RTX64.Win32, which can't be had: only the member that
// the tray calls.
using System.ServiceProcess;
using Microsoft.Win32;
using RennoLix.RTX64.Config;

namespace RennoLix.RTX64.Win32
{
    public static class ServiceHelper
    {
        /// <summary>
        /// The service's start mode as Windows keeps it: the Start value under
        /// HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;, numbered as ServiceStartMode.
        /// A service with no such value counts as disabled.
        /// </summary>
        public static uint QueryStartMode(ServiceController service)
        {
            var start = RTX64Registry.ReadRegistry(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + service.ServiceName, "Start");
            return start is int mode ? (uint)mode : (uint)ServiceStartMode.Disabled;
        }
    }
}
