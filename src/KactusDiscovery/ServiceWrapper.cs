using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a session channel of T to the application server at the given host and port.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string host, string port)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name);
            ChannelFactory<T> fabrica = new ChannelFactory<T>(binding, address);
            Channel = fabrica.CreateChannel();
            // The factory serves this channel alone, so it goes when the channel is closed or aborted.
            ((ICommunicationObject)Channel).Closed += (sender, e) => fabrica.Abort();
        }
    }
}
