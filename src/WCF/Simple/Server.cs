/*
 * Hosts a console WCF service that echoes each received string back with a German prefix. It
 * listens on a named pipe whose address ends in the current user's account domain SID. Main opens
 * the host, blocks until Enter is pressed, then disposes it.
 */
using System;
using System.Security.Principal;
using System.ServiceModel;

namespace WCF.Simple
{
    [ServiceContract(Namespace = "http://WCF.Simple")]
    public interface ISimple
    {
        [OperationContract]
        string ReturnSomething(string something);
    }

    public class SimpleService : ISimple
    {
        public string ReturnSomething(string something)
        {
            // For example, "abc" becomes "Echo vom WCF Service: 'abc'"; the same text is logged
            // and returned.
            something = "Echo vom WCF Service: '" + something + "'";
            Console.WriteLine("Antwort: " + something);
            return something;
        }

        private static void Main(string[] args)
        {
            var sid = WindowsIdentity.GetCurrent().User.AccountDomainSid.ToString();
            // Clients must build the same SID-suffixed address to reach this endpoint.
            var serviceAddress = string.Format("net.pipe://localhost/WCF/Simple/" + sid);
            using (var host = new ServiceHost(typeof(SimpleService)))
            {
                var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
                // The host name in the address is matched exactly rather than as a wildcard.
                binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                host.AddServiceEndpoint(typeof(ISimple), binding, serviceAddress);
                host.Open();
                Console.WriteLine("Simple WCF Service ist bereit: " + serviceAddress);
                Console.WriteLine("Mit <ENTER> wird der Simple WCF Service wieder beendet.");
                Console.WriteLine();
                // Blocking here keeps the host open; once ReadLine returns, leaving the using
                // block disposes the host.
                Console.ReadLine();
            }
        }
    }
}
