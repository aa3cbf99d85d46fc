/*
 * Picks host integration by operating system: a Windows service under the SysaTix name, systemd on
 * Linux, and nothing added elsewhere.
 */
using Microsoft.Extensions.Hosting;

namespace SysaTix.Service;

internal static class ServiceHost
{
    public const string ServiceName = "SysaTix";

    public static void Configure(IHostBuilder host)
    {
        if (OperatingSystem.IsWindows())
        {
            host.UseWindowsService(o => o.ServiceName = ServiceName);
        }
        else if (OperatingSystem.IsLinux())
        {
            host.UseSystemd();
        }
    }
}
