using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace CodingService
{
    /// <summary>
    /// Self-host: opens the coding service and the cross-domain policy service with the endpoints
    /// of the program's configuration file, and runs until Enter or the end of input.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // One instance for every endpoint, so that the subscriptions made over net.tcp are
            // those the SOAP and web calls notify (Mono gives each endpoint its own when handed
            // the type).
            using (var codingHost = new ServiceHost(new PostCodingService()))
            using (var policyHost = new ServiceHost(typeof(CrossDomainService)))
            {
                codingHost.Open();
                policyHost.Open();
                foreach (ServiceEndpoint endpoint in codingHost.Description.Endpoints)
                {
                    Console.WriteLine("{0} at {1}", endpoint.Contract.Name, endpoint.Address);
                }
                Console.WriteLine("Policy file at {0}clientaccesspolicy.xml", policyHost.BaseAddresses[0]);
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                policyHost.Close();
                codingHost.Close();
            }
        }
    }
}
