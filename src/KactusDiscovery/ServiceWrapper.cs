using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Connects a contract to the application server at net.tcp://server:port/ContractName. The
    /// contract requires a session, which net.tcp provides.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string server, string port)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + server + ":" + port + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }
    }
}
