/*
 * Dispatches received multi-frame messages whose second-last frame is the control frame and whose
 * last frame is the payload. When siEncryptCompressType is nonzero, both frames first go through
 * the cozycrypto set with Set_DevCrypto, and the decoded frames replace the originals in the
 * array. The control frame's first byte picks the route: request frames go to callbacks from
 * AddReqSCBmap, response and end-of-response frames go to callbacks from AddRespSCBmap, and
 * anything else goes to OnElseMsgNotify. Each route bumps a counter in _deviceMeters, which the
 * connection methods also update before calling their overridable hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CozyMQSpace.Core.Utils;

namespace CozyMQFramework
{
    //Add callback functions for the service names received in Request or Response messages
    //using AddReqSCBmap or AddRespSCBmap
    public class CozyDeviceCallback : IDisposable
    {
        /// <summary>
        /// Must be set before a message arrives while siEncryptCompressType is nonzero, since the
        /// decode path calls it without a null check.
        /// </summary>
        public cozycrypto oCozyDevCrypt;
        #region Protected Methods

        #region Public Methods/API

        public CozyDeviceMeters DeviceMeters
        {
            get
            {
                return _deviceMeters;
            }
        }

        public void Set_DevCrypto(cozycrypto vCozyDevCrypt)
        {
            oCozyDevCrypt = vCozyDevCrypt;
        }

        /// <summary>
        /// Zero skips decoding; any other value sends both frames through oCozyDevCrypt.
        /// </summary>
        public short siEncryptCompressType = 0;

        //used by cozyMain.RunPoller for each message it receives
        public void Client_ReceiveReady(Msg[] msg, int iRecvCount = 1)
        {
            int ControlMsg_index = 0;
            int Payload_index = 0;

            CozyServiceCallback pServiceCB;

            byte[] Payload = null;
            byte[] ControlMsg = null;

            // Indices count from the end, so with three frames the control frame is msg[1], the
            // payload is msg[2], and msg[0] reaches callbacks only through CopyMsg.
            ControlMsg_index = iRecvCount - 2;
            Payload_index = iRecvCount - 1;

            if (iRecvCount < 2)
                return;//1 receive is for receipt sent to subscriber

            Payload = msg[Payload_index].Data;
            ControlMsg = msg[ControlMsg_index].Data;

            if (siEncryptCompressType != 0) //1 or 2
            {
                byte[] pPayloadTemp, pControlTemp;
                int iPayloadSize = 0, iControlSize = 0;

                // A null result drops the message. Only the reported size is copied into fresh Msg
                // frames, and storing those back into msg lets callbacks see decoded data.
                pControlTemp = oCozyDevCrypt.CozyCryptoMessageDecrypt(ControlMsg, ref iControlSize);
                pPayloadTemp = oCozyDevCrypt.CozyCryptoMessageDecryptPayload(Payload, ref iPayloadSize);

                if (pControlTemp == null || pPayloadTemp == null)
                {
                    return;
                }

                Msg msgControl = new Msg();
                msgControl.InitPool(iControlSize);
                msgControl.Put(pControlTemp, 0, iControlSize);

                Msg msgPayload = new Msg();
                msgPayload.InitPool(iPayloadSize);
                msgPayload.Put(pPayloadTemp, 0, iPayloadSize);

                ControlMsg = msgControl.Data;
                Payload = msgPayload.Data;

                msg[Payload_index] = msgPayload;
                msg[ControlMsg_index] = msgControl;
            }

            char cMsgIdentity = Convert.ToChar(ControlMsg[0]);

            // The service name is every byte from index 2 on, and byte 1 is skipped. Bytes 'R', x,
            // 'P', 'i', 'n', 'g' are looked up as "Ping" in the request map. Unregistered names
            // are counted but dropped.
            string CbAddr = Encoding.ASCII.GetString(ControlMsg, 2, ControlMsg.Length - 2);

            if (cMsgIdentity == 'R') //Provider Request
            {
                _deviceMeters.ReqRcvdCount++;
                if (_ReqServiceCBMap.TryGetValue(CbAddr, out pServiceCB))
                {
                    pServiceCB.CopyMsg(msg, iRecvCount);
                    pServiceCB.OnMsgNotify();
                }
            }
            else if (cMsgIdentity == 'S')
            {
                _deviceMeters.RespCount++;
                if (_RespServiceCBMap.TryGetValue(CbAddr, out pServiceCB))
                {
                    pServiceCB.CopyMsg(msg, iRecvCount);
                    pServiceCB.OnMsgNotify();
                }
            }
            else if (cMsgIdentity == 'D')//responder is telling EOR
            {
                // 'S' and 'D' share the response map, so one callback receives both replies and
                // the end marker and can tell them apart with IsResponse or IsEndofResponse.
                _deviceMeters.EndRespCount++;
                if (_RespServiceCBMap.TryGetValue(CbAddr, out pServiceCB))
                {
                    pServiceCB.CopyMsg(msg, iRecvCount);
                    pServiceCB.OnMsgNotify();
                }
            }
            else //Any other message
            {
                _deviceMeters.ElseMsgCount++;

                // Only slot 0 of the shared four-element array is set here, and the same array
                // object is passed on every call and overwritten by the next message.
                sSubScriptionKey[0] = GetControlKey(ControlMsg);

                OnElseMsgNotify(sSubScriptionKey, Payload);
            }
        }

        #endregion

        #endregion


        #region Else Message

        /// <summary>
        /// Reads bytes as characters from index 2 up to the first byte 227 or the end; 'X', y, 'a',
        /// 'b', 227, 'c' gives "ab".
        /// </summary>
        public static string GetControlKey(byte[] data)
        {
            System.Text.StringBuilder cBuff = new System.Text.StringBuilder();

            for (int i = 2; i < data.Length; i++)
            {
                if (data[i] == 227)
                    return cBuff.ToString();
                cBuff.Append(Convert.ToChar(data[i]));
            }
            return cBuff.ToString();
        }
        /// <summary>
        /// Splits at each marker and keeps the marker as the first byte of the next chunk, so
        /// [1,0,2,0,0,3] with marker 0 gives [1], [0,2], [0], [0,3]. Being an iterator, it runs the
        /// null check only when enumeration starts.
        /// </summary>
        public static IEnumerable<byte[]> SplitByteArray(IEnumerable<byte> source, byte marker)
        {
            if (source == null) throw new ArgumentNullException("source");

            List<byte> current = new List<byte>();
            foreach (byte b in source)
            {
                if (b == marker)
                {
                    if (current.Count > 0)
                        yield return current.ToArray();
                    current.Clear();
                }
                current.Add(b);
            }
            if (current.Count > 0)
                yield return current.ToArray();
        }

        public virtual void OnElseMsgNotify(String[] sSubScriptionKey, byte[] Payload)
        { }


        public virtual void OnElseMsgNotify(List<Msg> lMsg)
        { }

        #endregion

        public void Connected()
        {
            _deviceMeters.bIsConnected = true;
            _deviceMeters.ConnectedTime = DateTime.Now.ToString("F");
            OnConnected();
        }

        public void Disconnected()
        {
            _deviceMeters.bIsConnected = false;
            OnDisconnected();
        }

        /// <summary>
        /// Zeroes SubAddedCount and counts the reconnect before the hook runs, so overrides see the
        /// new state.
        /// </summary>
        public void Reconnected()
        {
            _deviceMeters.ReconnectStats();
            _deviceMeters.ReconCount++;
            _deviceMeters.bIsConnected = true;
            _deviceMeters.ConnectedTime = DateTime.Now.ToString("F");
            OnReconnected();
        }

        public virtual void OnConnected()
        { }

        public virtual void OnReconnected()
        {
        }
        public virtual void OnDisconnected()
        { }

        /// <summary>
        /// Adds or replaces, so the last callback registered for a name wins.
        /// </summary>
        public virtual void AddReqSCBmap(string sReqName, CozyServiceCallback oCozyServiceCallback)
        {
            if (!_ReqServiceCBMap.ContainsKey(sReqName))
            {
                _ReqServiceCBMap.Add(sReqName, oCozyServiceCallback);
            }
            else
            {
                _ReqServiceCBMap[sReqName] = oCozyServiceCallback;
            }
        }

        public virtual void AddRespSCBmap(string sReqName, CozyServiceCallback oCozyServiceCallback)
        {
            if (!_RespServiceCBMap.ContainsKey(sReqName))
            {
                _RespServiceCBMap.Add(sReqName, oCozyServiceCallback);
            }
            else
            {
                _RespServiceCBMap[sReqName] = oCozyServiceCallback;
            }
        }

        /// <summary>
        /// Keys match by element sequence, so arrays holding the same strings in the same order
        /// share one entry.
        /// </summary>
        public virtual void AddSubSCBmap(string[] sReqName, CozyServiceCallback oCozyServiceCallback)
        {
            if (!_Subscriptions.ContainsKey(sReqName))
            {
                _Subscriptions.Add(sReqName, oCozyServiceCallback);
            }
            else
            {
                _Subscriptions[sReqName] = oCozyServiceCallback;
            }
        }

        /// <summary>
        /// Afterward the request map, the response map and the meters are null, so later receives,
        /// registrations or connection calls throw; _Subscriptions is left as is.
        /// </summary>
        public void Dispose()
        {
            _ReqServiceCBMap.Clear();
            _RespServiceCBMap.Clear();

            _ReqServiceCBMap = null;
            _RespServiceCBMap = null;
            _deviceMeters = null;
        }

        public CozyDeviceMeters _deviceMeters = new CozyDeviceMeters();

        private Dictionary<string, CozyServiceCallback> _ReqServiceCBMap = new Dictionary<string, CozyServiceCallback>();
        private Dictionary<string, CozyServiceCallback> _RespServiceCBMap = new Dictionary<string, CozyServiceCallback>();
        public Dictionary<string[], CozyServiceCallback> _Subscriptions = new Dictionary<string[], CozyServiceCallback>(
            EqualityComparer<string[]>.Create((sKeyA, sKeyB) => sKeyA.SequenceEqual(sKeyB), sKey => string.Join("|", sKey).GetHashCode()));
        string[] sSubScriptionKey = new string[4];
    }
}
