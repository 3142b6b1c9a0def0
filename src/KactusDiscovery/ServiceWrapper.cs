using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a channel of contract T to a remote WCF service over net.tcp, which gives the
    /// sessions that the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        /// <summary>
        /// Builds the channel to net.tcp://{server}/{service}, where server is a host with its
        /// port (localhost:8523) and service the service's name (KNmMretiWCF).
        /// </summary>
        public ServiceWrapper(string server, string service)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + server + "/" + service));
            Channel = factory.CreateChannel();
        }

        /// <summary>
        /// The channel to the service.
        /// </summary>
        public T Channel { get; private set; }
    }
}
