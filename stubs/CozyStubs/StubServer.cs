// Part of the stand-in servers (not the real address book, broker or licence server):
// a listening socket on loopback, one thread a connection, and the frames of the wire format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CozyStubs
{
    public abstract class StubServer
    {
        public int iPort;
        private TcpListener _listener;
        private readonly List<TcpClient> _lClients = new List<TcpClient>();

        protected StubServer(int port)
        {
            iPort = port;
        }

        //port 0 takes a free one, iPort tells which
        public void Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, iPort);
            listener.Start();
            iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listener = listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
        }

        //stops listening and closes every connection
        public void Stop()
        {
            _listener.Stop();
            lock (_lClients)
            {
                foreach (TcpClient client in _lClients)
                    client.Close();
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_lClients)
                        _lClients.Add(client);
                    new Thread(() => ServeUntilClosed(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                //the listener was stopped
            }
        }

        private void ServeUntilClosed(TcpClient client)
        {
            try
            {
                Serve(client);
            }
            catch (Exception)
            {
                //the connection ended
            }
            lock (_lClients)
                _lClients.Remove(client);
            client.Close();
            Closed(client);
        }

        protected abstract void Serve(TcpClient client);

        protected virtual void Closed(TcpClient client)
        { }

        //frame count, then each frame's length and bytes, Int32 little-endian
        public static List<byte[]> ReadMessage(BinaryReader reader)
        {
            int iCount = reader.ReadInt32();
            List<byte[]> lFrames = new List<byte[]>();
            for (int i = 0; i < iCount; i++)
                lFrames.Add(reader.ReadBytes(reader.ReadInt32()));
            return lFrames;
        }

        public static void WriteMessage(TcpClient client, params byte[][] bFrames)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(bFrames.Length);
            foreach (byte[] bFrame in bFrames)
            {
                writer.Write(bFrame.Length);
                writer.Write(bFrame);
            }
            lock (client)
                client.GetStream().Write(stream.GetBuffer(), 0, (int)stream.Length);
        }
    }
}
