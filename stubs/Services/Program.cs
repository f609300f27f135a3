// Stand-in for the suite's user management and update scheduler services, hosted on the client
// endpoints of the service's App.config. User management answers from users.txt beside this
// program (one user a line: address;permission,permission); the scheduler prints each request.
using LANDETRO.FaxMaker.UserManagement;
using LANDETRO.FaxMaker.WCF.Update.ServiceObjects;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;

namespace Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Services : IFMUserManagement, IUpdateScheduler
    {
        public static void Main()
        {
            Host(typeof(IFMUserManagement));
            Host(typeof(IUpdateScheduler));
            Console.WriteLine("User management and update scheduler stand-ins listening");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the contract on its client endpoint of App.config
        /// </summary>
        public static ServiceHost Host(Type contract)
        {
            var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            var endpoint = client.Endpoints.Cast<ChannelEndpointElement>().First(e => e.Contract == contract.FullName);
            var host = new ServiceHost(new Services());
            host.AddServiceEndpoint(contract, new BasicHttpBinding(), endpoint.Address);
            host.Open();
            return host;
        }

        public FMUser[] GetFMUsers(FMPermissionSet permissionSet, bool includeInactive)
        {
            return File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt"))
                .Select(line => line.Split(';'))
                .Where(user => user[1].Split(',').Contains(permissionSet.ToString()))
                .Select(user => new FMUser { EmailAddress = user[0] })
                .ToArray();
        }

        public void CalculateNextJobRun()
        {
            Console.WriteLine("{0:s} CalculateNextJobRun requested", DateTime.Now);
        }
    }
}
