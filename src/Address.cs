using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CozyMQFramework
{
    //Endpoint tcp://host:port, the prefix optional
    public class Address
    {
        public IPAddress ipAddress;
        public int port;

        public Address(string sEndPoint)
        {
            string sHostPort = sEndPoint.StartsWith("tcp://") ? sEndPoint.Substring(6) : sEndPoint;
            int iColon = sHostPort.LastIndexOf(':');
            string sHost = sHostPort.Substring(0, iColon);

            port = int.Parse(sHostPort.Substring(iColon + 1));
            if (!IPAddress.TryParse(sHost, out ipAddress))
            {
                // A name resolves to its first IPv4 address, and First throws when DNS returns
                // none.
                ipAddress = Dns.GetHostAddresses(sHost).First(address => address.AddressFamily == AddressFamily.InterNetwork);
            }
        }
    }
}
