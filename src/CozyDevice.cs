using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using CozyMQSpace.Core.Utils;

namespace CozyMQFramework
{
    //One connection to a broker or licence server.
    //On the wire a message is its frame count, then each frame's length and bytes (Int32 little-endian).
    public class CozyDevice
    {
        public class ClientSocket
        {
            public Socket socket;
        }

        public ClientSocket clientSocket = new ClientSocket();
        public CozyDeviceCallback objCallback;
        public string _device_endpoint = "";
        public string _sDeviceConnectedTime;
        public int iReConnectCount = 0;
        public bool bConnected = false;
        public bool PauseSend = false;
        public bool bPollOut = false;

        /// <summary>
        /// In the full constructor this is the app name plus a GUID, and it is both the payload of
        /// the identity message and the name in the send log.
        /// </summary>
        private string _sIdentity;
        private short _shDeviceType;
        /// <summary>
        /// _iRecvLength counts the valid bytes from index 0. Reserve grows the buffer and it never
        /// shrinks.
        /// </summary>
        private byte[] _bRecvBuffer = new byte[4096];
        private int _iRecvLength = 0;
        /// <summary>
        /// Holds framed bytes the socket has not yet accepted, starting at index 0. It and
        /// _iSendLength are only touched under _objSendLock.
        /// </summary>
        private byte[] _bSendBuffer = new byte[4096];
        private int _iSendLength = 0;
        private readonly object _objSendLock = new object();

        /// <summary>
        /// Connects nothing and leaves objCallback null, so SendFrames sends without encryption and
        /// DeviceMeters cannot be read.
        /// </summary>
        public CozyDevice(string sIdentity)
        {
            _sIdentity = sIdentity;
        }

        public CozyDevice(string sDeviceIpPort, CozyDeviceCallback objDeviceCallback, short shDeviceType)
        {
            string sEndPoint = sDeviceIpPort;
            short shFound, shPort;

            if (!sDeviceIpPort.StartsWith("tcp://"))
                GetAddressBookData(sDeviceIpPort, out sEndPoint, out shFound, out shPort);

            objCallback = objDeviceCallback;
            _shDeviceType = shDeviceType;
            // The "N" format gives 32 hex digits without dashes, so each device made here gets its
            // own identity.
            _sIdentity = cozyMain._sAppName + "_" + Guid.NewGuid().ToString("N");

            // When the connection fails, no identity is sent and _sDeviceConnectedTime stays null.
            if (Connect(sEndPoint))
            {
                _sDeviceConnectedTime = DateTime.Now.ToString("f");
                Set_Identity_info();
            }
        }

        public Socket Socket
        {
            get
            {
                return clientSocket.socket;
            }
        }

        public CozyDeviceMeters DeviceMeters
        {
            get
            {
                return objCallback.DeviceMeters;
            }
        }

        public bool isConnected()
        {
            return bConnected;
        }

        public bool Connect(string sEndPoint)
        {
            // The endpoint is recorded before the attempt, so it shows the last endpoint tried
            // even when the attempt fails.
            _device_endpoint = sEndPoint;
            try
            {
                Address svcAddress = new Address(sEndPoint);
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // NoDelay turns off Nagle's algorithm, so small frames are not held back waiting
                // to be combined.
                socket.NoDelay = true;
                socket.Connect(new IPEndPoint(svcAddress.ipAddress, svcAddress.port));
                // The connect itself blocks. Only afterwards does the socket become non-blocking,
                // so Receive and Send return at once with what the socket can do.
                socket.Blocking = false;

                clientSocket.socket = socket;
                // A new connection starts with both buffers empty: a partial message or unsent
                // bytes from an earlier socket are dropped. The send side is reset under the lock
                // that senders use.
                _iRecvLength = 0;
                lock (_objSendLock)
                {
                    _iSendLength = 0;
                    bPollOut = false;
                }
                bConnected = true;
            }
            catch (Exception ex)
            {
                CozyMQ.Core.FileLogger.LogErrorSource("Connect to '" + sEndPoint + "' failed : " + ex.Message);
                bConnected = false;
            }
            return bConnected;
        }

        public void Set_Identity_info()
        {
            // The payload is the identity, a bar and _shDeviceType as decimal text. The first
            // argument only names the message in the debug log.
            SendPayload(_sIdentity, "R IDENTITY", Encoding.ASCII.GetBytes(_sIdentity + "|" + _shDeviceType));
        }

        //reads what the socket has; false when there was nothing or the peer closed
        public bool Recv()
        {
            try
            {
                // Available counts the bytes already received by the system. A peer that has
                // closed also reports 0, so the caller cannot tell the two cases apart.
                int iAvailable = clientSocket.socket.Available;
                if (iAvailable == 0)
                    return false;

                // For example, with 100 bytes held, 5000 available and a 4096-byte buffer, it
                // needs 5100 and grows to max(5100, 8192) = 8192.
                Reserve(ref _bRecvBuffer, _iRecvLength + iAvailable);
                int iRead = clientSocket.socket.Receive(_bRecvBuffer, _iRecvLength, iAvailable, SocketFlags.None);
                _iRecvLength += iRead;
                return iRead > 0;
            }
            catch (Exception ex)
            {
                CozyMQ.Core.FileLogger.LogErrorSource("Recv failed : " + ex.Message);
                return false;
            }
        }

        //takes one whole message out of the receive buffer; size is 0 when none is buffered
        public void RecvMsg(ref Msg[] msg, out int size)
        {
            size = 0;
            if (_iRecvLength < 4)
                return;

            // The first pass only walks the length prefixes to check that the whole message is
            // buffered, returning with size 0 and the buffer untouched if any prefix or body is
            // short. For example, count 2 with frames of 3 and 5 bytes needs 4 + 7 + 9 = 20 bytes,
            // so 19 buffered bytes give size 0.
            int iCount = BinaryPrimitives.ReadInt32LittleEndian(_bRecvBuffer.AsSpan(0, 4));
            int iPos = 4;
            for (int i = 0; i < iCount; i++)
            {
                if (_iRecvLength < iPos + 4)
                    return;
                iPos += 4 + BinaryPrimitives.ReadInt32LittleEndian(_bRecvBuffer.AsSpan(iPos, 4));
                if (_iRecvLength < iPos)
                    return;
            }

            // The array only grows, and entries past iCount keep frames of earlier messages, so
            // only the first size entries belong to this message.
            if (msg.Length < iCount)
                Array.Resize(ref msg, iCount);

            iPos = 4;
            for (int i = 0; i < iCount; i++)
            {
                int iLength = BinaryPrimitives.ReadInt32LittleEndian(_bRecvBuffer.AsSpan(iPos, 4));
                // Each frame gets its own new array, so it stays valid after the receive buffer is
                // compacted below.
                msg[i] = new Msg();
                msg[i].InitPool(iLength);
                Buffer.BlockCopy(_bRecvBuffer, iPos + 4, msg[i].Data, 0, iLength);
                iPos += 4 + iLength;
            }

            // iPos is now the full length of the taken message. The bytes after it, which start
            // the next message, move to the front.
            _iRecvLength -= iPos;
            Buffer.BlockCopy(_bRecvBuffer, iPos, _bRecvBuffer, 0, _iRecvLength);
            size = iCount;
        }

        //[echoback] [head] [payload]
        public void SendPayload(string sName, string sHead, byte[] bPayload, byte[] bEchoback = null)
        {
            List<byte[]> lFrames = new List<byte[]>();
            if (bEchoback != null)
                lFrames.Add(bEchoback);
            SendFrames(sName, lFrames, Encoding.ASCII.GetBytes(sHead), bPayload);
        }

        //[head] [payload]
        public void SendPayload(string sName, byte[] bHead, byte[] bPayload)
        {
            SendFrames(sName, new List<byte[]>(), bHead, bPayload);
        }

        //[each frame of lMsgEbId] [head] [payload]
        public void SendResponsePayload(string sName, string sHead, byte[] bPayload, List<Msg> lMsgEbId)
        {
            List<byte[]> lFrames = new List<byte[]>();
            if (lMsgEbId != null)
            {
                foreach (Msg msgEbId in lMsgEbId)
                    lFrames.Add(msgEbId.Data);
            }
            SendFrames(sName, lFrames, Encoding.ASCII.GetBytes(sHead), bPayload);
        }

        private void SendFrames(string sName, List<byte[]> lFrames, byte[] bHead, byte[] bPayload)
        {
            // The debug log shows the head as it is before any encryption.
            CozyMQ.Core.FileLogger.LogDebugSource("Send " + sName + " : " + Encoding.ASCII.GetString(bHead));

            // When siEncryptCompressType is not 0, only the head and the payload are replaced by
            // oCozyDevCrypt's output. Leading frames such as echoback or route frames go as they
            // are.
            if (objCallback != null && objCallback.siEncryptCompressType != 0)
            {
                bHead = objCallback.oCozyDevCrypt.CozyCryptoMessageEncrypt(bHead);
                bPayload = objCallback.oCozyDevCrypt.CozyCryptoMessageEncryptPayload(bPayload);
            }
            // The head and the payload are always the last two frames, after any leading frames.
            lFrames.Add(bHead);
            lFrames.Add(bPayload);

            // Framing and writing happen under one lock, so messages from different threads never
            // interleave and the buffer holds whole messages in order. For example, a 3-byte head
            // and a 2-byte payload add 17 bytes: count 2, length 3, the head, length 2, the
            // payload.
            lock (_objSendLock)
            {
                AppendInt32(lFrames.Count);
                foreach (byte[] bFrame in lFrames)
                {
                    AppendInt32(bFrame.Length);
                    Reserve(ref _bSendBuffer, _iSendLength + bFrame.Length);
                    Buffer.BlockCopy(bFrame, 0, _bSendBuffer, _iSendLength, bFrame.Length);
                    _iSendLength += bFrame.Length;
                }

                // While PauseSend is set, messages only accumulate. FlushBuffer clears the flag
                // and writes them all.
                if (!PauseSend)
                    WriteSendBuffer();
            }
        }

        //writes what the socket did not take before
        public void SendPolloutMessage()
        {
            lock (_objSendLock)
            {
                WriteSendBuffer();
            }
        }

        public void FlushBuffer()
        {
            lock (_objSendLock)
            {
                PauseSend = false;
                WriteSendBuffer();
            }
        }

        //call under _objSendLock
        private void WriteSendBuffer()
        {
            // A non-blocking Send may take part of the buffer or nothing, and socketError is not
            // inspected. The rest shifts to the front for a later write. While bConnected is false
            // nothing is written, and a later Connect empties the buffer.
            if (_iSendLength > 0 && bConnected)
            {
                SocketError socketError;
                int iSent = clientSocket.socket.Send(_bSendBuffer, 0, _iSendLength, SocketFlags.None, out socketError);
                if (iSent > 0)
                {
                    _iSendLength -= iSent;
                    Buffer.BlockCopy(_bSendBuffer, iSent, _bSendBuffer, 0, _iSendLength);
                }
            }
            // Tells the caller that bytes are still waiting to be written.
            bPollOut = _iSendLength > 0;
        }

        private void AppendInt32(int iValue)
        {
            Reserve(ref _bSendBuffer, _iSendLength + 4);
            BinaryPrimitives.WriteInt32LittleEndian(_bSendBuffer.AsSpan(_iSendLength, 4), iValue);
            _iSendLength += 4;
        }

        private static void Reserve(ref byte[] bBuffer, int iSize)
        {
            // Growing to at least twice the current size keeps repeated appends from resizing
            // every time.
            if (iSize > bBuffer.Length)
                Array.Resize(ref bBuffer, Math.Max(iSize, bBuffer.Length * 2));
        }

        public void Dispose()
        {
            // bConnected is cleared first, so WriteSendBuffer stops writing. Buffered bytes stay
            // until the next Connect clears them.
            bConnected = false;
            if (clientSocket.socket != null)
                clientSocket.socket.Close();
        }

        //asks the address book at cozyMain._sAddressBookPort for the endpoint of sName
        public static void GetAddressBookData(string sName, out string sEndPoint, out short shFound, out short shPort)
        {
            string sConnectionString;
            sEndPoint = "";
            shFound = 0;
            shPort = 0;

            cozyMain.GetConnectionStreams(cozyMain._sAddressBookPort, sName, out sConnectionString);

            Match matchIp = Regex.Match(sConnectionString, "\"ip\"\\s*:\\s*\"([^\"]+)\"");
            Match matchPort = Regex.Match(sConnectionString, "\"port\"\\s*:\\s*(\\d+)");
            if (matchIp.Success && matchPort.Success)
            {
                shPort = (short)int.Parse(matchPort.Groups[1].Value);
                shFound = 1;
                sEndPoint = "tcp://" + matchIp.Groups[1].Value + ":" + matchPort.Groups[1].Value;
            }
        }
    }
}
