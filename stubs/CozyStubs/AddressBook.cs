// Stand-in for the address book server: turns a name into {"ip":"...","port":N}, {} when unknown.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using CozyMQFramework;

namespace CozyStubs
{
    public class AddressBook : StubServer
    {
        private readonly Dictionary<string, string> _dictEndPoints;

        public AddressBook(int port, Dictionary<string, string> dictEndPoints) : base(port)
        {
            _dictEndPoints = dictEndPoints;
        }

        protected override void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            byte[] bName = new byte[1024];
            string sName = Encoding.ASCII.GetString(bName, 0, stream.Read(bName, 0, bName.Length));
            string sAnswer = "{}";
            string sEndPoint;

            if (_dictEndPoints.TryGetValue(sName, out sEndPoint))
            {
                Address address = new Address(sEndPoint);
                sAnswer = "{\"ip\":\"" + address.ipAddress + "\",\"port\":" + address.port + "}";
            }
            Console.WriteLine("book: " + sName + " -> " + sAnswer);
            byte[] bAnswer = Encoding.ASCII.GetBytes(sAnswer);
            stream.Write(bAnswer, 0, bAnswer.Length);

            //the client's end byte or its close ends the connection
            stream.Read(bName, 0, 1);
        }
    }
}
