// Stand-in for the licence server: it always refuses.
// It decrypts each check with the passcode of cozyMain, prints it and answers LICENSE_CHECK_FAILED.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using CozyMQFramework;

namespace CozyStubs
{
    public class LicenseServer : StubServer
    {
        private long _lUniq;

        public LicenseServer(int port) : base(port)
        { }

        protected override void Serve(TcpClient client)
        {
            BinaryReader reader = new BinaryReader(client.GetStream());
            while (true)
            {
                List<byte[]> lFrames = ReadMessage(reader);
                string sHead = Encoding.ASCII.GetString(lFrames[lFrames.Count - 2]);
                string sText = AesGcm256.AES_DECRYPT(Encoding.ASCII.GetString(lFrames[lFrames.Count - 1]), cozyMain.COZY_SERVERPASSCODE);
                Console.WriteLine("licence: " + sHead + " " + sText);

                if (sHead == "R CMD_LICENSE_CHECK")
                {
                    string sAnswer = AesGcm256.AES_ENCRYPT("LICENSE_CHECK_FAILED", cozyMain.COZY_SERVERPASSCODE);
                    Console.WriteLine("licence: refused");
                    WriteMessage(client, Encoding.ASCII.GetBytes((++_lUniq).ToString()), Encoding.ASCII.GetBytes("S CMD_LICENSE_CHECK"), Encoding.ASCII.GetBytes(sAnswer));
                }
            }
        }
    }
}
