/*
 * shared helpers for the tests plus checks of the library's parts on their own: AES-GCM and SHA
 * hashing, LZ4 round trips, the file logger's level, a failed connection, and the framing of
 * incoming messages. CountingDeviceCallback and TestUtil are used by JobTests too. The assembly
 * attribute makes every test run one at a time, because cozyMain's log path and level are static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CozyMQ.Core;
using CozyMQFramework;
using CozyMQSpace.Core.Utils;
using Xunit;

//cozyMain's statics are process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CozyMQFramework.Tests
{
    /// <summary>
    /// counts disconnections and reconnections and records each else-message as its first key, a
    /// colon and the ASCII payload.
    /// </summary>
    public class CountingDeviceCallback : CozyDeviceCallback
    {
        public int iDisconnected, iReconnected;
        public List<string> lElse = new List<string>();

        public override void OnDisconnected() { iDisconnected++; }
        public override void OnReconnected() { iReconnected++; }
        public override void OnElseMsgNotify(string[] sSubScriptionKey, byte[] Payload)
        {
            // the lock is taken because the poller thread adds to the list while the test thread
            // reads it.
            lock (lElse) lElse.Add(sSubScriptionKey[0] + ":" + Encoding.ASCII.GetString(Payload));
        }
    }

    public static class TestUtil
    {
        /// <summary>
        /// polls every 20 ms and fails with "timed out" once the limit, 10 s by default, is passed
        /// while the condition is still false.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int iMilliseconds = 10000)
        {
            DateTime dtEnd = DateTime.Now.AddMilliseconds(iMilliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < dtEnd, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// binds port 0, reads the port the OS picked and closes it again, so a connect to it
        /// should find nothing listening.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }
    }

    public class LibraryTests
    {
        [Fact]
        public void AesGcm256_GivesTextBackWithItsPasscodeOnly_AndHashesByLevel()
        {
            // the passcode is used as the key of both calls, so the text comes back only when the
            // same passcode is given.
            string sEncrypted = AesGcm256.AES_ENCRYPT("app|AB:CD:AE|host", "PASSCODE_0123456");

            Assert.Equal("app|AB:CD:AE|host", AesGcm256.AES_DECRYPT(sEncrypted, "PASSCODE_0123456"));
            // a wrong passcode gives an empty string through the string API, and null through the
            // byte API on the next line.
            Assert.Equal("", AesGcm256.AES_DECRYPT(sEncrypted, "OTHER_PASSCODE_1"));
            Assert.Null(AesGcm256.decrypt(AesGcm256.encrypt(Encoding.ASCII.GetBytes("app"), Encoding.ASCII.GetBytes("PASSCODE_0123456")), Encoding.ASCII.GetBytes("OTHER_PASSCODE_1")));
            // level 1 gives the known SHA-256 digest of "abc", level 2 gives the hash applied
            // twice, and level 0 gives an empty string.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", AesGcm256.SHA_ENCRYPT("abc", 1));
            Assert.Equal(BCSHA256.getSHA256(BCSHA256.getSHA256("abc")), AesGcm256.SHA_ENCRYPT("abc", 2));
            Assert.Equal("", AesGcm256.SHA_ENCRYPT("abc", 0));
        }

        [Fact]
        public void LZ4Compress_GivesPayloadBack_AlsoPastMaxSize()
        {
            LZ4_Compress lz4 = new LZ4_Compress(), other = new LZ4_Compress();
            byte[] bText = Encoding.ASCII.GetBytes(new string('a', 5000) + "end");
            byte[] bRandom = new byte[CozyConstants.MAX_SIZE + 100];
            new Random(7).NextBytes(bRandom);
            byte[] bZeros = new byte[CozyConstants.MAX_SIZE * 3];

            // 5003 bytes that are mostly one letter must shrink below 100 bytes.
            Assert.True(lz4.CozyCryptoMessageEncryptPayload(bText).Length < 100);
            //the zeros compress below MAX_SIZE and decode past it; other still has the buffer of the MAX_SIZE before
            foreach ((LZ4_Compress codec, byte[] bPayload) in new[] { (lz4, bText), (lz4, bRandom), (lz4, bZeros), (other, bText) })
            {
                int iLength = 0;
                // the decoder may return a buffer that is longer than the data, so only the first
                // iLength bytes count; random bytes seeded with 7 give the same input on every
                // run.
                byte[] bOut = codec.CozyCryptoMessageDecryptPayload(lz4.CozyCryptoMessageEncryptPayload(bPayload), ref iLength);
                Assert.Equal(bPayload, bOut.Take(iLength).ToArray());
            }
        }

        [Fact]
        public void FileLogger_WritesDebugLinesOnlyAtDebug()
        {
            string sPath = Path.GetTempFileName();
            cozyMain main = new cozyMain("LogTest", "tcp://127.0.0.1:1");
            try
            {
                // at ERROR the debug line is dropped and the error line is kept; switching to
                // DEBUG on the same file lets the second debug line through.
                main.SetLogPathAndLevel(sPath, cozyMain.LogLevel.ERROR);
                FileLogger.LogDebugSource("first debug");
                FileLogger.LogErrorSource("first error");
                main.SetLogPathAndLevel(sPath, cozyMain.LogLevel.DEBUG);
                FileLogger.LogDebugSource("second debug");
            }
            finally
            {
                // clearing the static path in finally keeps later tests from logging into this
                // temporary file.
                cozyMain._sLogPath = null;
            }

            string sLog = File.ReadAllText(sPath);
            Assert.DoesNotContain("first debug", sLog);
            Assert.Contains("ERROR first error", sLog);
            Assert.Contains("DEBUG second debug", sLog);
        }

        [Fact]
        public void AddDevice_ToClosedPort_FailsAndCallsOnDisconnected()
        {
            cozyMain main = new cozyMain("ClosedPort", "tcp://127.0.0.1:1");
            CountingDeviceCallback callback = new CountingDeviceCallback();

            // a direct tcp address is given here instead of a name, and a port with no listener
            // makes AddDevice fail.
            Assert.False(main.AddDevice("DEV", "tcp://127.0.0.1:" + TestUtil.FreePort(), callback));
            Assert.Equal(1, callback.iDisconnected);
            Assert.Null(main.getDevice("DEV"));
        }

        [Fact]
        public void CozyDevice_RecvMsg_WaitsForTheWholeMessage()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            CozyDevice device = new CozyDevice("tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, new CozyDeviceCallback(), 2);
            using Socket peer = listener.AcceptSocket();
            listener.Stop();

            byte[] bIdentity = new byte[200];
            int iRead = peer.Receive(bIdentity);
            // the device's first send starts with an Int32 that equals the 2 given to the
            // constructor and contains "R IDENTITY".
            Assert.Equal(2, BitConverter.ToInt32(bIdentity, 0));
            Assert.Contains("R IDENTITY", Encoding.ASCII.GetString(bIdentity, 0, iRead));

            // the layout is an Int32 frame count, then each frame as an Int32 length followed by
            // its bytes: 4 + 6 + 9 + 9 = 28 bytes in all.
            List<byte> lMessage = new List<byte>(BitConverter.GetBytes(3));
            foreach (string sFrame in new[] { "17", "S SVC", "hello" })
            {
                lMessage.AddRange(BitConverter.GetBytes(sFrame.Length));
                lMessage.AddRange(Encoding.ASCII.GetBytes(sFrame));
            }
            Msg[] msg = new Msg[1];
            int size;

            // 12 bytes end inside the second frame's length, so RecvMsg must give 0 frames and
            // keep the bytes it has read.
            peer.Send(lMessage.Take(12).ToArray());
            TestUtil.WaitFor(() => device.Recv());
            device.RecvMsg(ref msg, out size);
            Assert.Equal(0, size);

            peer.Send(lMessage.Skip(12).ToArray());
            TestUtil.WaitFor(() => device.Recv());
            device.RecvMsg(ref msg, out size);
            // the rest completes the message; msg started with room for one frame, so RecvMsg has
            // to replace the array to hand back 3.
            Assert.Equal(3, size);
            Assert.Equal(new[] { "17", "S SVC", "hello" }, msg.Take(3).Select(m => Encoding.ASCII.GetString(m.Data)));
            device.RecvMsg(ref msg, out size);
            Assert.Equal(0, size);
        }
    }
}
