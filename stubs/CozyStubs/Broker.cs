// Stand-in for the message broker: routes by identity and handover key, subscriptions with '*',
// registrations (|FWD_ALL to every provider, else one provider a request, in turn) and responses by route key.
// A client's close drops what it held. With lz4 it reads the payloads of its own commands through LZ4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using CozyMQFramework;

namespace CozyStubs
{
    public class Broker : StubServer
    {
        private class Client
        {
            public TcpClient tcp;
            public string sIdentity = "";
            public List<string> lHandoverKeys = new List<string>();
            public List<string[]> lSubscriptions = new List<string[]>();
        }

        private class Registration
        {
            public bool bFanOut;
            public int iNext;
            public List<Client> lProviders = new List<Client>();
        }

        private readonly bool _bLz4;
        private readonly LZ4_Compress _lz4 = new LZ4_Compress();
        private readonly object _objLock = new object();
        private readonly Dictionary<TcpClient, Client> _dictClients = new Dictionary<TcpClient, Client>();
        private readonly Dictionary<string, Registration> _dictRegistrations = new Dictionary<string, Registration>();
        private long _lUniq;

        public Broker(int port, bool bLz4) : base(port)
        {
            _bLz4 = bLz4;
        }

        protected override void Serve(TcpClient tcp)
        {
            Client client = new Client { tcp = tcp };
            lock (_objLock)
                _dictClients[tcp] = client;

            BinaryReader reader = new BinaryReader(tcp.GetStream());
            while (true)
            {
                List<byte[]> lFrames = ReadMessage(reader);
                lock (_objLock)
                    Route(client, lFrames);
            }
        }

        protected override void Closed(TcpClient tcp)
        {
            lock (_objLock)
            {
                Client client;
                if (!_dictClients.Remove(tcp, out client))
                    return;
                foreach (Registration registration in _dictRegistrations.Values)
                    registration.lProviders.Remove(client);
                Console.WriteLine("broker: " + client.sIdentity + " closed");
            }
        }

        private void Route(Client client, List<byte[]> lFrames)
        {
            byte[] bControl = lFrames[lFrames.Count - 2];
            byte[] bPayload = lFrames[lFrames.Count - 1];
            string sControl = Encoding.ASCII.GetString(bControl);
            string sName = sControl.Substring(2);
            byte[] bUniq = Encoding.ASCII.GetBytes((++_lUniq).ToString());

            if (sControl[0] == 'R' && new[] { "IDENTITY", "SUB", "UNSUB", "REG", "UNREG", "HND", "UNHND" }.Contains(sName))
            {
                if (_bLz4)
                {
                    int iLength = 0;
                    bPayload = _lz4.CozyCryptoMessageDecryptPayload(bPayload, ref iLength).Take(iLength).ToArray();
                }
                Command(client, sName, bPayload);
            }
            else if (sControl[0] == 'R')
            {
                byte[] bRouteKey = lFrames.Count > 2 ? lFrames[0] : Encoding.ASCII.GetBytes(client.sIdentity);
                Registration registration;
                if (!_dictRegistrations.TryGetValue(sName, out registration) || registration.lProviders.Count == 0)
                {
                    Console.WriteLine("broker: request " + sName + " from " + client.sIdentity + ": no provider");
                    return;
                }
                IEnumerable<Client> providers = registration.bFanOut ? registration.lProviders
                    : new[] { registration.lProviders[registration.iNext++ % registration.lProviders.Count] };
                foreach (Client provider in providers)
                {
                    WriteMessage(provider.tcp, bRouteKey, bUniq, bControl, bPayload);
                    Console.WriteLine("broker: request " + sName + " from " + client.sIdentity + " to " + provider.sIdentity);
                }
            }
            else if (sControl[0] == 'S' || sControl[0] == 'D')
            {
                //a response without frames before its control has no route key
                string sRouteKey = lFrames.Count > 2 ? Encoding.ASCII.GetString(lFrames[0]) : null;
                Client target = _dictClients.Values.FirstOrDefault(c => c.lHandoverKeys.Contains(sRouteKey))
                    ?? _dictClients.Values.FirstOrDefault(c => c.sIdentity == sRouteKey);
                if (target != null)
                    WriteMessage(target.tcp, bUniq, bControl, bPayload);
                Console.WriteLine("broker: " + (sControl[0] == 'S' ? "response " : "end of response ") + sName + " for " + sRouteKey
                    + (target == null ? ": no such client" : " to " + target.sIdentity));
            }
            else if (sControl[0] == 'E')
            {
                string[] sKey = Fields(bControl, 2);
                foreach (Client subscriber in _dictClients.Values.Where(c => c.lSubscriptions.Any(s => Matches(s, sKey))).ToList())
                {
                    WriteMessage(subscriber.tcp, bUniq, bControl, bPayload);
                    Console.WriteLine("broker: else message " + string.Join("/", sKey) + " to " + subscriber.sIdentity);
                }
            }
            else
            {
                Console.WriteLine("broker: unknown message " + sControl);
            }
        }

        private void Command(Client client, string sCommand, byte[] bPayload)
        {
            string sText = Encoding.ASCII.GetString(bPayload).TrimEnd('\0');
            string[] sFields = Fields(bPayload, 0);
            string sRequestName = sText.Split('|')[0];
            Registration registration;

            switch (sCommand)
            {
                case "IDENTITY":
                    client.sIdentity = sRequestName;
                    break;
                case "SUB":
                    client.lSubscriptions.Add(sFields);
                    break;
                case "UNSUB":
                    client.lSubscriptions.RemoveAll(s => s.SequenceEqual(sFields));
                    break;
                case "HND":
                    client.lHandoverKeys.Add(sText);
                    break;
                case "UNHND":
                    client.lHandoverKeys.Remove(sText);
                    break;
                case "REG":
                    if (!_dictRegistrations.TryGetValue(sRequestName, out registration))
                        _dictRegistrations[sRequestName] = registration = new Registration();
                    registration.bFanOut = sText.EndsWith(CozyConstants.COZY_REQUEST_FWD_ALL);
                    if (!registration.lProviders.Contains(client))
                        registration.lProviders.Add(client);
                    break;
                case "UNREG":
                    if (_dictRegistrations.TryGetValue(sRequestName, out registration))
                        registration.lProviders.Remove(client);
                    break;
            }
            Console.WriteLine("broker: " + client.sIdentity + " " + sCommand + " " + string.Join("/", sFields).TrimEnd('\0'));
        }

        //a key's fields are joined by byte 0xE3
        private static string[] Fields(byte[] bKey, int iStart)
        {
            return Encoding.Latin1.GetString(bKey, iStart, bKey.Length - iStart).Split('\u00E3');
        }

        //every subscribed field is * or equal to the key's field at its place
        private static bool Matches(string[] sSubscription, string[] sKey)
        {
            return sSubscription.Length <= sKey.Length
                && sSubscription.Select((sField, i) => sField == "*" || sField == sKey[i]).All(b => b);
        }
    }
}
