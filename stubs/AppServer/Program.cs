// Stand-in for the remote application server, not that server: it hosts a small in-memory
// service behind the contract that KNmMreti calls, so that the library's code can run.
using System;
using System.ServiceModel;
using System.Threading;
using KNmMretiBD.ServiceReference;

namespace AppServer
{
    public static class Program
    {
        /// <summary>
        /// Opens the service at net.tcp://localhost:{puerto}/KNmMretiWCF.
        /// </summary>
        public static ServiceHost AbrirHost(int puerto)
        {
            ServiceHost host = new ServiceHost(typeof(KNmMretiWCF));
            host.AddServiceEndpoint(typeof(IKactusServiceContract), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/KNmMretiWCF");
            host.Open();
            return host;
        }

        /// <summary>
        /// Hosts the service on the port given (8523 when none is) until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            ServiceHost host = AbrirHost(args.Length > 0 ? int.Parse(args[0]) : 8523);
            Console.WriteLine("Escuchando en " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
