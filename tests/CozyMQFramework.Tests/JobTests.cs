/*
 * a set of end-to-end tests that run a broker, a licence server and an address book on loopback,
 * then drive one cozyMain through them: the licence check, address lookups, requests and responses
 * with and without LZ4, registrations, subscriptions, handover, batching and reconnection. Each
 * test builds its own Servers and disposes it at the end. Devices are added before RunPoller
 * starts the receive loop on a background thread, and Settle gives the broker time to take
 * registrations and subscriptions before messages are sent. Results reach the tests through
 * callbacks and meters that are read from the test thread while the poller writes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CozyStubs;
using Xunit;

namespace CozyMQFramework.Tests
{
    //the stand-in servers on free loopback ports
    public class Servers : IDisposable
    {
        public Broker broker;
        public LicenseServer licenseServer = new LicenseServer(0);
        public AddressBook addressBook;

        /// <summary>
        /// port 0 lets the OS pick a free port for every server, so tests never collide on fixed
        /// ports; bLz4 is passed only to the broker.
        /// </summary>
        public Servers(bool bLz4 = false)
        {
            broker = new Broker(0, bLz4);
            broker.Start();
            licenseServer.Start();
            // the book is built only after the broker and the licence server have been started, so
            // it maps BROKER and LICENSE to the iPort values they hold by then.
            addressBook = new AddressBook(0, new Dictionary<string, string>
            {
                { "BROKER", "tcp://127.0.0.1:" + broker.iPort },
                { "LICENSE", "tcp://127.0.0.1:" + licenseServer.iPort },
            });
            addressBook.Start();
        }

        public string sAddressBook
        {
            get { return "tcp://127.0.0.1:" + addressBook.iPort; }
        }

        /// <summary>
        /// each of the three servers is stopped, so every test that holds Servers in a using frees
        /// its ports when it ends.
        /// </summary>
        public void Dispose()
        {
            broker.Stop();
            licenseServer.Stop();
            addressBook.Stop();
        }
    }

    //answers each request on PROV with "re:" and the payload, then an end of response
    public class Responder : CozyServiceCallback
    {
        public cozyMain main;
        public string sService;

        /// <summary>
        /// runs once for every request that reaches the service map of the providing device.
        /// </summary>
        public override void OnMsgNotify()
        {
            // the first MsgCount - 2 frames of the request are handed back with both answers, so a
            // request of 5 frames passes frames 0 to 2.
            main.SendResponse("PROV", sService, Encoding.ASCII.GetBytes("re:" + Encoding.ASCII.GetString(PayLoad)), lMsg.GetRange(0, MsgCount - 2));
            main.SendEndResponse("PROV", sService, Encoding.ASCII.GetBytes("end"), lMsg.GetRange(0, MsgCount - 2));
        }
    }

    public class Collector : CozyServiceCallback
    {
        public List<string> lReceived = new List<string>();

        public override void OnMsgNotify()
        {
            // S marks a response, D an end of response and ? anything else, so one list keeps both
            // their order and their kind.
            lReceived.Add((IsResponse() ? "S:" : IsEndofResponse() ? "D:" : "?:") + Encoding.ASCII.GetString(PayLoad));
        }
    }

    public class AppCallback : CozyCallback
    {
        public bool bOpened;

        public override void OnOpenApplication() { bOpened = true; }
    }

    public class JobTests
    {
        /// <summary>
        /// every device gets a fresh CountingDeviceCallback that copies the template's compress
        /// type and crypto, so all devices of a test share one wire format.
        /// </summary>
        private static Dictionary<string, CountingDeviceCallback> AddDevices(cozyMain main, CozyDeviceCallback objTemplate, params string[] sDevices)
        {
            Dictionary<string, CountingDeviceCallback> dictCallbacks = new Dictionary<string, CountingDeviceCallback>();
            foreach (string sDevice in sDevices)
            {
                CountingDeviceCallback callback = new CountingDeviceCallback();
                callback.siEncryptCompressType = objTemplate.siEncryptCompressType;
                callback.Set_DevCrypto(objTemplate.oCozyDevCrypt);
                // BROKER is a name that is looked up in the address book, not an address, and the
                // test stops at once if that lookup or the connection fails.
                Assert.True(main.AddDevice(sDevice, "BROKER", callback));
                dictCallbacks[sDevice] = callback;
            }
            return dictCallbacks;
        }

        //the receive loop, as CozyStart starts it after a licence
        private static void RunPoller(cozyMain main)
        {
            // IsBackground keeps the loop from holding the test process open once the test is
            // over.
            new Thread(main.RunPoller) { IsBackground = true }.Start();
        }

        //lets the broker take what other connections sent
        private static void Settle()
        {
            // a fixed wait, not a condition: used where the test needs a message that should not
            // come to have had time to arrive.
            Thread.Sleep(300);
        }

        [Fact]
        public void License_IsRefusedByTheServerFoundInTheAddressBook()
        {
            using Servers servers = new Servers();
            cozyMain main = new cozyMain("LicenseTest", servers.sAddressBook);
            AppCallback app = new AppCallback();
            // Console.Out is swapped for a StringWriter because the licence exchange is checked
            // only through what CozyStart prints.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                main.CozyStart(app, "LICENSE");
            }
            finally
            {
                // restored in finally, so a throwing CozyStart does not leave later tests writing
                // into this StringWriter.
                Console.SetOut(console);
            }

            Assert.Contains("licence: R CMD_LICENSE_CHECK LicenseTest|", output.ToString());
            Assert.Contains("licence: refused", output.ToString());
            Assert.False(app.bOpened);
            Assert.False(main.bLicenseCheck);
        }

        [Fact]
        public void AddressBook_AnswersForKnownNamesOnly()
        {
            using Servers servers = new Servers();
            cozyMain main = new cozyMain("BookTest", servers.sAddressBook);
            string sConnectionString;

            // the lookup of a known name is asserted to return false while sConnectionString still
            // holds the broker's ip and port as JSON.
            Assert.False(cozyMain.GetConnectionStreams(servers.sAddressBook, "BROKER", out sConnectionString));
            Assert.Equal("{\"ip\":\"127.0.0.1\",\"port\":" + servers.broker.iPort + "}", sConnectionString);
            // an unknown name gives no address, so AddDevice reports false.
            Assert.False(main.AddDevice("NONE", "NO_SUCH_NAME", new CountingDeviceCallback()));

            //a book that closes before its answer is whole: nothing is found
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            cozyMain closing = new cozyMain("BookTest", "tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            foreach (string sAnswer in new[] { "", "{\"ip\"" })
            {
                // AddDevice runs on another task because it blocks on the book's answer, which
                // this thread sends only after AcceptSocket returns.
                Task<bool> added = Task.Run(() => closing.AddDevice("NONE", "BROKER", new CountingDeviceCallback()));
                using (Socket peer = listener.AcceptSocket())
                {
                    // the request is read before the answer is sent, then the using block closes
                    // the socket, leaving an empty answer and then an answer cut off inside its
                    // JSON.
                    peer.Receive(new byte[100]);
                    peer.Send(Encoding.ASCII.GetBytes(sAnswer));
                }
                // the 5 s bound turns a hanging lookup into a failed test instead of a stuck one.
                Assert.True(added.Wait(5000) && !added.Result);
            }
            listener.Stop();
        }

        //the second case compresses: LZ4_Compress on both clients, the broker reading its commands through LZ4
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Request_ReachesProvider_AndResponsesReachRequester(bool bLz4)
        {
            using Servers servers = new Servers(bLz4);
            cozyMain main = new cozyMain("RequestTest", servers.sAddressBook);
            // type 1 asks for LZ4 on both devices; with type 0 the LZ4_Compress set below is still
            // present, but the wire stays plain.
            CozyDeviceCallback objTemplate = new CozyDeviceCallback { siEncryptCompressType = (short)(bLz4 ? 1 : 0) };
            objTemplate.Set_DevCrypto(new LZ4_Compress());
            Dictionary<string, CountingDeviceCallback> devices = AddDevices(main, objTemplate, "PROV", "REQ");
            Collector collector = new Collector();
            new CozyDeviceCallback().Dispose();   //the end of another callback leaves these maps as they are
            // the request map is on the providing device and the response map on the requesting
            // one, each keyed by SVC_C.
            devices["PROV"].AddReqSCBmap("SVC_C", new Responder { main = main, sService = "SVC_C" });
            devices["REQ"].AddRespSCBmap("SVC_C", collector);
            main.AddRegistration("PROV", "SVC_C");
            RunPoller(main);
            Settle();

            // 500 repeats of "ping " give 2500 bytes, so with LZ4 the payload goes out compressed.
            string sPayload = string.Concat(Enumerable.Repeat("ping ", 500));
            main.SendRequest("REQ", "SVC_C", Encoding.ASCII.GetBytes(sPayload));

            TestUtil.WaitFor(() => collector.lReceived.Count == 2);
            // the response must come first and the end of response second, both carrying the text
            // the Responder built.
            Assert.Equal(new[] { "S:re:" + sPayload, "D:end" }, collector.lReceived);
        }

        [Fact]
        public void Registration_FansOut_RoundRobins_AndIsRemoved()
        {
            using Servers servers = new Servers();
            cozyMain main = new cozyMain("RegistrationTest", servers.sAddressBook);
            Dictionary<string, CountingDeviceCallback> devices = AddDevices(main, new CozyDeviceCallback(), "P1", "P2", "REQ");
            CozyDeviceMeters p1 = devices["P1"].DeviceMeters, p2 = devices["P2"].DeviceMeters;
            foreach (string sProvider in new[] { "P1", "P2" })
            {
                // weight 1 on SVC_FAN sends each request to every provider; weight 2 on SVC_TURN
                // sends each one to a single provider, taken in turn.
                main.AddRegistration(sProvider, "SVC_FAN", 1);
                main.AddRegistration(sProvider, "SVC_TURN", 2);
            }
            RunPoller(main);
            Settle();

            main.SendRequest("REQ", "SVC_FAN", new byte[1]);
            // a single SVC_FAN request has to raise both counters to 1.
            TestUtil.WaitFor(() => p1.ReqRcvdCount == 1 && p2.ReqRcvdCount == 1);

            main.SendRequest("REQ", "SVC_TURN", new byte[1]);
            main.SendRequest("REQ", "SVC_TURN", new byte[1]);
            TestUtil.WaitFor(() => p1.ReqRcvdCount + p2.ReqRcvdCount == 4);
            // two SVC_TURN requests split 1 and 1, so P1 holds its fan-out request plus one turn:
            // 2.
            Assert.Equal(2, p1.ReqRcvdCount);

            main.RemoveRegistration("P1", "SVC_FAN");
            Settle();
            main.SendRequest("REQ", "SVC_FAN", new byte[1]);
            TestUtil.WaitFor(() => p2.ReqRcvdCount == 3);
            Settle();
            // P2 reaches 3 (fan, turn, fan) and after the wait P1 must still be at 2, so the
            // removed registration no longer gets SVC_FAN.
            Assert.Equal(2, p1.ReqRcvdCount);
        }

        [Fact]
        public void ElseMessages_ReachMatchingSubscriptionsOnly()
        {
            using Servers servers = new Servers();
            cozyMain main = new cozyMain("SubscriptionTest", servers.sAddressBook);
            Dictionary<string, CountingDeviceCallback> devices = AddDevices(main, new CozyDeviceCallback(), "PUB", "A", "B");
            List<string> lA = devices["A"].lElse;
            // the "*" key lets ["NEWS","UK"] match, and lElse records only the first key with the
            // payload.
            main.AddSubscription("A", new[] { "NEWS", "*" });
            main.AddSubscription("A", new[] { "WEATHER" });
            main.AddSubscription("B", new[] { "SPORT" });
            RunPoller(main);
            Settle();

            main.SendElseMessage("PUB", new[] { "NEWS", "UK" }, Encoding.ASCII.GetBytes("hi"));
            TestUtil.WaitFor(() => lA.Count == 1);
            Assert.Equal("NEWS:hi", lA[0]);

            // "again" is sent before "sun" from the same device, so if the removal had not taken
            // hold, "again" would sit at lA[1] and the next assert would fail.
            main.RemoveSubscription("A", new[] { "NEWS", "*" });
            Settle();
            main.SendElseMessage("PUB", new[] { "NEWS", "UK" }, Encoding.ASCII.GetBytes("again"));
            main.SendElseMessage("PUB", new[] { "WEATHER", "UK" }, Encoding.ASCII.GetBytes("sun"));
            TestUtil.WaitFor(() => lA.Count == 2);
            Assert.Equal("WEATHER:sun", lA[1]);

            // after cozy_closure, "rain" on WEATHER must not reach A while the SYNC subscription
            // added later does; otherwise lA[2] would be WEATHER:rain.
            main.cozy_closure();
            main.AddSubscription("A", new[] { "SYNC" });
            Settle();
            main.SendElseMessage("PUB", new[] { "WEATHER" }, Encoding.ASCII.GetBytes("rain"));
            main.SendElseMessage("PUB", new[] { "SYNC" }, Encoding.ASCII.GetBytes("x"));
            TestUtil.WaitFor(() => lA.Count == 3);
            Assert.Equal("SYNC:x", lA[2]);
            // B holds only SPORT, which no message carries, so its list stays empty through the
            // whole test.
            Assert.Empty(devices["B"].lElse);
        }

        [Fact]
        public void Handover_TakesTheResponsesOfItsEchoback()
        {
            using Servers servers = new Servers();
            cozyMain main = new cozyMain("HandoverTest", servers.sAddressBook);
            Dictionary<string, CountingDeviceCallback> devices = AddDevices(main, new CozyDeviceCallback(), "PROV", "REQ", "H");
            CozyDeviceMeters holder = devices["H"].DeviceMeters;
            devices["PROV"].AddReqSCBmap("SVC_F", new Responder { main = main, sService = "SVC_F" });
            main.AddRegistration("PROV", "SVC_F");
            // H takes the responses to any request whose echoback is HKEY.
            main.AddHandover("H", "HKEY");
            RunPoller(main);
            Settle();

            // the fourth argument is the echoback, so these responses go to H instead of REQ.
            main.SendRequest("REQ", "SVC_F", new byte[1], Encoding.ASCII.GetBytes("HKEY"));
            TestUtil.WaitFor(() => holder.RespCount == 1 && holder.EndRespCount == 1);
            // the responses are counted on H only, and REQ, which sent the request, gets none.
            Assert.Equal(0, devices["REQ"].DeviceMeters.RespCount);

            main.RemoveHandover("H", "HKEY");
            Settle();
            main.SendRequest("REQ", "SVC_F", new byte[1], Encoding.ASCII.GetBytes("HKEY"));
            // waiting on the provider's count of 2 shows that the second request was served, so
            // its responses have been sent.
            TestUtil.WaitFor(() => devices["PROV"].DeviceMeters.ReqRcvdCount == 2);
            Settle();
            // after the removal H keeps its count of 1, so the second set of responses did not go
            // to it.
            Assert.Equal(1, holder.RespCount);
        }

        [Fact]
        public void Batch_IsHeldUntilEndBatchSend()
        {
            using Servers servers = new Servers();
            cozyMain main = new cozyMain("BatchTest", servers.sAddressBook);
            Dictionary<string, CountingDeviceCallback> devices = AddDevices(main, new CozyDeviceCallback(), "PUB", "SUB");
            main.AddSubscription("SUB", new[] { "BATCH" });
            RunPoller(main);
            Settle();

            // between BeginBatchSend and EndBatchSend the messages of PUB are held, so after the
            // settle SUB must still have none.
            main.BeginBatchSend("PUB");
            for (int i = 1; i <= 3; i++)
                main.SendElseMessage("PUB", new[] { "BATCH" }, Encoding.ASCII.GetBytes(i.ToString()));
            Settle();
            Assert.Empty(devices["SUB"].lElse);

            // the held messages go out with EndBatchSend, which returns false here, and they
            // arrive whole and in the order they were sent.
            Assert.False(main.EndBatchSend("PUB"));
            TestUtil.WaitFor(() => devices["SUB"].lElse.Count == 3);
            Assert.Equal(new[] { "BATCH:1", "BATCH:2", "BATCH:3" }, devices["SUB"].lElse);
        }

        [Fact]
        public void Device_ReconnectsWhenTheBrokerComesBack()
        {
            using Servers servers = new Servers();
            cozyMain main = new cozyMain("ReconnectTest", servers.sAddressBook);
            CountingDeviceCallback callback = AddDevices(main, new CozyDeviceCallback(), "DEV")["DEV"];
            RunPoller(main);

            // no Settle is needed; the test only waits for the device to see the broker go and
            // come back.
            servers.broker.Stop();
            TestUtil.WaitFor(() => callback.iDisconnected == 1);
            // the new broker reuses the old port, read from the stopped broker, so the device's
            // address still fits, and storing it in servers lets Dispose stop it.
            servers.broker = new Broker(servers.broker.iPort, false);
            servers.broker.Start();

            TestUtil.WaitFor(() => callback.iReconnected == 1);
            Assert.Equal(1, callback.DeviceMeters.ReconCount);
            // both counters must be exactly 1: one loss, one reconnection, and the device reports
            // itself connected again.
            Assert.True(main.getDevice("DEV").isConnected());
        }
    }
}
