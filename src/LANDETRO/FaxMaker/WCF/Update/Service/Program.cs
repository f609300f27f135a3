using System;
using System.Reflection;
using System.ServiceModel;
using System.Threading;

[assembly: AssemblyFileVersion(VersionInfo.FileVersion)]

namespace LANDETRO.FaxMaker.WCF.Update.Service
{
    /// <summary>
    /// Hosts the Update Settings service, or runs one scheduled job ("check" or "install")
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                using (var host = StartHost())
                {
                    Console.WriteLine("Update Settings service listening at {0}", host.Description.Endpoints[0].Address);
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            var service = new UpdateSettingsService();
            var success = args[0] == "check" ? service.CheckForUpdates()
                        : args[0] == "install" && service.InstallAvailableUpdates();
            return success ? 0 : 1;
        }

        /// <summary>
        /// Opens the service on the endpoint that App.config sets
        /// </summary>
        public static ServiceHost StartHost()
        {
            var host = new ServiceHost(typeof(UpdateSettingsService));
            host.Open();
            return host;
        }
    }
}
