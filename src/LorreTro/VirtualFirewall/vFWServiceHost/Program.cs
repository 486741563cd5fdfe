using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using LorreTro.VirtualFirewall.vFWWCFLibrary;

namespace LorreTro.VirtualFirewall.vFWServiceHost
{
    /// <summary>
    /// Console host of the security manager service; the endpoint comes from App.config.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Opens the service, prints the addresses it listens on and closes it on Enter.
        /// </summary>
        public static void Main()
        {
            using (var host = new ServiceHost(typeof(SecurityManagerService)))
            {
                host.Open();
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine(endpoint.Address);
                }
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                host.Close();
            }
        }
    }
}
