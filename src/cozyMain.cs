/*
 * Runs a client that keeps TCP device connections to a message server and reports traffic and
 * connection changes through callbacks. CozyStart can first run a license handshake, then notifies
 * registered devices and starts a background poller thread. RunPoller loops forever: it runs due
 * reconnect timers, drains buffered messages, and waits on Socket.Select over every connected
 * device. The poller thread and the public send methods share g_deviceMap, m_sockets, _SocketMap,
 * m_timers and the msg buffer. The send helpers each build a text header ("R SUB", "R REG", "S
 * name" and so on) and pass it with a byte payload to the named device.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using System.Linq;
using System.Threading;


using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using CozyMQSpace.Core.Utils;
using System.Diagnostics;

namespace CozyMQFramework
{
	public class cozyMain
	{
		/// <summary>
		/// Key passed to AesGcm256 to encrypt license requests and decrypt license replies; client
		/// and license server must use the same value.
		/// </summary>
		internal const string COZY_SERVERPASSCODE = "YOUR_PASSCODE_16";
        /// <summary>
        /// Static, so every instance shares the last value set here, in the constructor or in
        /// GetConnectionStreams; it is the first field of the license payload.
        /// </summary>
        public static string _sAppName;
        public CozyCallback oCozyCallback;
        public static string _sAddressBookPort;
        public static string _sClientServerKey;
        public static string _sClientPrivateKey;
        public static string _sLogPath;
        /// <summary>
        /// Defaults to ERROR, the first LogLevel member; SetLogPathAndLevel replaces it.
        /// </summary>
        public static cozyMain.LogLevel _sLogLevel = LogLevel.ERROR;
        
        /// <summary>
        /// CozyStart reads this to decide whether the license check must pass before devices are
        /// notified and the poller starts; the default bLicCheckStatus of true requires it.
        /// </summary>
        public bool GetLicenseRequire()
        {
            return bLicCheckStatus;
        }

        /// <summary>
        /// Loop flag for RunPoller; nothing shown sets it false, so the poller runs until the
        /// process ends.
        /// </summary>
        private bool isRunning = true;
        private Thread thrdRunPoller = null;

        /// <summary>
        /// Set true only when LicenseCheck gets a success reply; CloseLicenseCheck sends its
        /// release message only while it is true.
        /// </summary>
        public bool bLicenseCheck = false;
        public bool bLicCheckStatus = true;
        public string _sLicPort = "";
        /// <summary>
        /// Resolved license endpoint, stored by LicenseCheck and reused by CloseLicenseCheck, so
        /// CloseLicenseCheck must run after LicenseCheck.
        /// </summary>
        public string LicEndPoint = "";

        /// <summary>
        /// One frame array reused for every received message, in RunPoller and in the callbacks it
        /// feeds, so a callback must copy any data it keeps past its own call.
        /// </summary>
        public Msg[] msg = new Msg[10];

        /// <summary>
        /// Device name to device; AddDevice fills it, and getDevice resolves names with it for
        /// every send method.
        /// </summary>
        public Dictionary<string, CozyDevice> g_deviceMap = new Dictionary<string, CozyDevice>();

        /// <summary>
        /// Devices polled by RunPoller in insertion order; only AddDevice adds to it.
        /// </summary>
        private readonly List<CozyDevice> m_sockets = new List<CozyDevice>();
        /// <summary>
        /// Maps the sockets returned by Socket.Select back to their devices; AddDevice and
        /// successful reconnects add entries.
        /// </summary>
        private Dictionary<Socket, CozyDevice> _SocketMap = new Dictionary<Socket, CozyDevice>();
        // timer map contains the timers sorted by their expected executation time 
        private readonly SortedList<long, List<CozyDevice>> m_timers = new SortedList<long, List<CozyDevice>>();
        

		/// <summary>
		/// Only sets the shared static name and address-book port; no connection is made until
		/// AddDevice or CozyStart.
		/// </summary>
		public cozyMain (string sAppname, string sAddressBookPort)
		{
			_sAppName = sAppname;
			_sAddressBookPort = sAddressBookPort;
            
		}

        /// <summary>
        /// Sends an unsubscribe for every subscription key recorded in each connected device's
        /// callback, so the server drops this client's subscriptions. Devices that are not
        /// connected are skipped.
        /// </summary>
        public void cozy_closure()
        {
            foreach (var item in g_deviceMap)
            {
                if (item.Value.bConnected)
                {
                    if (item.Value.objCallback._Subscriptions.Count > 0)
                    {
                        foreach (var k in item.Value.objCallback._Subscriptions)
                        {
                            this.RemoveSubscription(item.Key, k.Key);
                        }
                    }

                }

            }
        }

        ~cozyMain ()
		{

		}

		/// <summary>
		/// Always returns 1, whether or not startup happened. With licensing required, an exception
		/// in LicenseCheck is logged and leaves bRet false, so devices are not notified and the
		/// poller never starts.
		/// </summary>
		public int CozyStart(CozyCallback objCallback, string sLicIpPort)
		{
			bool bRet = false ;
			if (objCallback != null)
            {
               // A null callback leaves any earlier oCozyCallback in place and skips
               // OnOpenApplication below.
               oCozyCallback=objCallback;
            }
			
			_sLicPort = sLicIpPort;
           
			if (GetLicenseRequire())				
			{
				try
				{				
					 Console.WriteLine("Checking License ..");
                     CozyMQ.Core.FileLogger.LogErrorSource("Checking License ..");
                     bRet = LicenseCheck(sLicIpPort);                
                    Console.WriteLine(string.Format("License returned {0}", bRet));
                     CozyMQ.Core.FileLogger.LogErrorSource("License returned : " + bRet.ToString());
                }
                catch (Exception ex)
                { Console.WriteLine(ex);
                    CozyMQ.Core.FileLogger.LogErrorSource("License Check Exception : " +ex.Message);
                }
			}


            
			// Starts when the license check passed or licensing is switched off with
			// Set_License(false).
			if ( bRet || !GetLicenseRequire())
			{
                // Tells each device already added through AddDevice that it is connected, before
                // polling begins.
                foreach (var item in g_deviceMap)
                {
                    if (item.Value != null)
                    {                       
                        item.Value.objCallback.Connected();
                    }
                    else
                    {
                        item.Value.objCallback.Disconnected();
                    }
                }
                
                if (objCallback != null)
                    objCallback.OnOpenApplication();
                // The thread must exist before StartPoller, which configures and starts it.
                thrdRunPoller = new Thread(RunPoller);
                StartPoller();
                
            }                
             


            return 1;	

		}


        /// <summary>
        /// Converts the Stopwatch timestamp to milliseconds. Example: Frequency 10,000,000 gives 10
        /// ticks per microsecond; timestamp 50,000,000 becomes 5,000,000 µs, then 5000 ms. The
        /// value is only meaningful as a difference, which m_timers uses as reconnect deadlines.
        /// </summary>
        public static long Now ()
        {
            long frequency = Stopwatch.Frequency;
            long timestamp = Stopwatch.GetTimestamp();
            double ticksPerMicrosecond = frequency / 1000000.0;

            return (long)(timestamp / ticksPerMicrosecond / 1000);
        }


        /// <summary>
        /// Runs every reconnect whose deadline has passed and returns microseconds until the next
        /// one, or 0 when none is pending. Example: next key 12,500 with now 12,000 returns 500,000
        /// µs, which RunPoller uses as its Select timeout.
        /// </summary>
        protected int ExecuteTimers ()
        {
            if (m_timers.Count == 0)
                return 0;

            long now = Now ();

            
            // SortedList.Keys is a live view in ascending order, so removing a key shifts later
            // keys down; the i-- below offsets that so the next key is read from the same index.
            IList<long> keys = m_timers.Keys;
            for (int i=0; i<keys.Count; i++)
            {
                long key = keys[i];
                if (key > now)
                    return  (int)((key - now) * 1000L);
                
                List<CozyDevice> lstDevice = m_timers[key];
                foreach (CozyDevice pCozyDevice in lstDevice)
                {
                    // On reconnect the new socket is registered in _SocketMap so Select results
                    // map back to this device, and the callback gets Reconnected.
                    if (pCozyDevice.Connect(pCozyDevice._device_endpoint))
                    {                       
                        pCozyDevice._sDeviceConnectedTime = DateTime.Now.ToString("f");
                        pCozyDevice.iReConnectCount++;
                        pCozyDevice.bConnected = true;
                        _SocketMap.Add(pCozyDevice.clientSocket.socket, pCozyDevice);
                        pCozyDevice.Set_Identity_info();
                        pCozyDevice.objCallback.Reconnected();
                    }
                    else
                    {
                        // Postpone the timer by 3000 ms 
                        long expiry = Now() + 3000L;
                     
                        // Several devices can share a deadline, so each key holds a list. The new
                        // deadline is always later than now, so the loop stops when it reaches it.
                        if (!m_timers.ContainsKey(expiry))
                            m_timers.Add(expiry, new List<CozyDevice>());
                       
                        m_timers[expiry].Add(pCozyDevice);
                    }
                }                
                // The due list is cleared and its key removed once every device in it has been
                // retried or rescheduled.
                lstDevice.Clear();
                m_timers.Remove(key);
                
                i--;
                
            }

            
       
            return 0;
        }

        /// <summary>
        /// Needs the thread that CozyStart creates. Marked as background so it does not keep the
        /// process alive on exit.
        /// </summary>
        public void StartPoller()
        {

            thrdRunPoller.IsBackground = true;
            
            thrdRunPoller.Start();
            
        }

        /// <summary>
        /// Event loop on the poller thread. Each pass runs due timers, drains messages already
        /// buffered on connected devices, then waits on Socket.Select. It then sends pending
        /// output, reads incoming frames, and schedules a reconnect for devices whose read fails.
        /// </summary>
        public void RunPoller()
        {              
            int size = 0;
            CozyDevice curDevice;
            Socket key;
            long expiry;

            int timeout;
            ArrayList lstSocketReadable = new ArrayList();
            ArrayList lstSocketError = new ArrayList();
            ArrayList lstSocketWritable = new ArrayList();

            while (isRunning)
            {             
                timeout = ExecuteTimers ();
                
                // 0 from ExecuteTimers means no timer is pending; -1 makes Socket.Select wait with
                // no time limit.
                timeout = timeout != 0 ? timeout : -1;
                lstSocketReadable.Clear();
                lstSocketError.Clear();
                lstSocketWritable.Clear();
                for (int i = 0; i < m_sockets.Count; i++)
                {

                    if (m_sockets[i].isConnected())
                    {
                        // Reads buffered data first, so messages already received are delivered
                        // before Select waits on the socket.
                        while (m_sockets[i].Recv() )
                        {
                            while (true)
                            {
                                m_sockets[i].RecvMsg(ref msg, out size);
                                // A count of 1 or less means no complete message past the envelope
                                // frame, which ends the drain.
                                if (size > 1  )
                                {                                    
                                    m_sockets[i].objCallback.Client_ReceiveReady(msg, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                        
                        lstSocketReadable.Add(m_sockets[i].Socket);
                        
                        lstSocketError.Add(m_sockets[i].Socket);
                        // The socket is watched for writability only when the device has output
                        // waiting.
                        if (m_sockets[i].bPollOut)
                        {
                            lstSocketWritable.Add(m_sockets[i].Socket);
                        }
                    }
                }
                
                // Wait for event.
                if (lstSocketReadable.Count == 0)
                {
                    // Select cannot run on empty lists, so the loop sleeps instead. With no timer
                    // pending it waits 1,000,000 µs, which is 1000 ms after dividing by 1000.
                    if (timeout == -1)                    
                        timeout = 1000000;                        

                    Thread.Sleep(timeout / 1000);
                }
                else
                {
                    Socket.Select(lstSocketReadable, lstSocketWritable, lstSocketError, timeout);
                    
                    // Writable sockets are served before readable ones.
                    for (int i = 0; i < lstSocketWritable.Count; i++)
                    {
                        key = (Socket)lstSocketWritable[i];
                        if (_SocketMap.TryGetValue(key, out curDevice))
                        {
                            curDevice.SendPolloutMessage();
                        }                        
                    }
                    for (int i = 0; i < lstSocketReadable.Count; i++)
                    {
                        key = (Socket)lstSocketReadable[i];
                        if (_SocketMap.TryGetValue(key, out curDevice))
                        {
                            // A failed read marks the device disconnected and disposes it. A
                            // reconnect is then queued for 3000 ms later, which ExecuteTimers
                            // picks up.
                            curDevice.bConnected = curDevice.Recv();
                            if (!curDevice.bConnected)
                            {
                                curDevice.Dispose();
                                curDevice.objCallback.Disconnected();

                                // reconnect
                                expiry = Now() + 3000L;
                               
                                if (!m_timers.ContainsKey(expiry))
                                    m_timers.Add(expiry, new List<CozyDevice>());

                                m_timers[expiry].Add(curDevice);


                            }
                            else
                            {                               
                                
                               while (true)
                                {
                                    curDevice.RecvMsg(ref msg, out size);
                                    if (size > 1)                                    
                                        curDevice.objCallback.Client_ReceiveReady(msg, size);                                   
                                    else                                   
                                        break;                                   
                                }
                            }
                        }
                        
                    }

                    // Closes the first listed socket found no longer connected; the break means at
                    // most one per pass.
                    for (int i = 0; i < lstSocketError.Count; i++)
                    {
                        if (!((Socket)lstSocketError[i]).Connected)
                        {
                            ((Socket)lstSocketError[i]).Close();
                            break;
                        }                            
                    }

                }
            }

        }

        /// <summary>
        /// Appends 6 bits of the number per character, least significant bits first, using
        /// CozyConstants.chardigit as the digit table. Example: 65 appends chardigit[1] and then
        /// chardigit[1] (65&gt;&gt;6 = 1). Zero appends nothing.
        /// </summary>
        public void encoderadix64(ref string sName, ulong number)
        {
            while (number != 0)
            {

                sName += CozyConstants.chardigit[number & 63].ToString();
                number >>= 6;
            }
        }

        /// <summary>
        /// Passing false lets CozyStart skip the license check.
        /// </summary>
        public void Set_License(bool bSetLic)
        {
            bLicCheckStatus = bSetLic;

        }

		/// <summary>
		/// Sends an encrypted "R CMD_LICENSE_CHECK" request to the license server and blocks until
		/// a reply arrives. Returns true only when the decrypted body's first field is
		/// LICENSE_CHECK_SUCCESS. Every other path returns false and leaves bLicenseCheck false.
		/// </summary>
		public  bool LicenseCheck(string sLicIpPort)
        {
            string bufferRecv = "";

            string sPayload;

            string sHead;			
            short  bLicIp = 0;
            short shlLicPort = 0;            
            Msg[] msgEbPay = new Msg[3];

			if (sLicIpPort.StartsWith("tcp://"))
				LicEndPoint = sLicIpPort;
			else
			CozyDevice.GetAddressBookData(sLicIpPort, out LicEndPoint, out bLicIp, out shlLicPort);

			CozyMQ.Core.FileLogger.LogDebugSource("License Check() License Port :" + LicEndPoint);
			//Endpoint from AddressBook logic

            CozyDevice LicCozySocket = new CozyDevice("1");
			LicCozySocket.Connect(LicEndPoint);

            // Takes the hardware address of the first interface that is up.
            string sMacAddress = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                      where nic.OperationalStatus == OperationalStatus.Up
                                  select nic.GetPhysicalAddress().ToString())
							      .FirstOrDefault();

            string Macadd = string.Empty;
            if (sMacAddress.Length > 0)
            {
                   // Splits the first 12 hex characters into 6 colon-separated pairs. Example:
                   // "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E".
                   Macadd = string.Join(":",from z in Enumerable.Range(0, 6)
                                   select sMacAddress.Substring(z * 2, 2));
            }
            else
            {
                Macadd = "AB:CD:AE:A0:FD:D4";
            }
            
            IPAddress _localIp = Dns.GetHostAddresses(Dns.GetHostName()).Where(
                                                        address => address.AddressFamily == AddressFamily.InterNetwork).First();
            // The payload is AppName|MAC|Machine_User before encryption.
            sPayload = _sAppName;
            sPayload += "|";
            sPayload += Macadd;
            //Add Machine name
            sPayload += "|";
            sPayload += System.Environment.MachineName + "_" + System.Environment.UserName;

            CozyMQ.Core.FileLogger.LogDebugSource("LicenseCheck Payload : " + sPayload);
            // "R CMD_LICENSE_CHECK Message m_Identity"
            sHead = 'R'.ToString();
            sHead += ' '.ToString();
            sHead += "CMD_LICENSE_CHECK";
           
            // The encrypted string is sent as ASCII bytes after the header.
            string AS = AesGcm256.AES_ENCRYPT(sPayload, COZY_SERVERPASSCODE);
            byte[] bAS = new byte[AS.Length];
            System.Text.Encoding.ASCII.GetBytes(AS, 0, AS.Length, bAS, 0);
            LicCozySocket.SendPayload("Ignore", sHead, bAS);
			Thread.Sleep(1);
            // A timeout of -1 makes Poll wait with no limit for a readable reply.
            if (LicCozySocket.Socket.Poll(-1, SelectMode.SelectRead))
            {
                LicCozySocket.Recv();
                int bPosition;
                LicCozySocket.RecvMsg(ref msgEbPay, out bPosition);
                if (bPosition > 1) //position 1 holds the envelope
                {
                    int iPayload = 1;
                    // Frame 1 holds the reply header, split on whitespace; it must be "S
                    // CMD_LICENSE_CHECK" for the body in frame 2 to be read.
                    bufferRecv = System.Text.Encoding.ASCII.GetString(msgEbPay[iPayload].Data);
                    string[] Header_ex = bufferRecv.Split();

                    if (Header_ex[0] == 'S'.ToString())
                    {
                        if (Header_ex[1] == "CMD_LICENSE_CHECK")
                        {
                            string s_Body_en = System.Text.Encoding.ASCII.GetString(msgEbPay[iPayload + 1].Data);
                            string s_Body = AesGcm256.AES_DECRYPT(s_Body_en, COZY_SERVERPASSCODE);                            

                            // Only the first '|' field of the decrypted body decides the result.
                            string[] s_Body_ex = s_Body.Split('|');
                            
                            if (s_Body_ex == null || s_Body_ex.Length == 0 )
                            {
                                bLicenseCheck = false;
                                return false;
                            }

                            if (s_Body_ex[0] == "LICENSE_CHECK_FAILED")
                            {
                                bLicenseCheck = false;
                                LicCozySocket.Dispose();
                                return false;
                            }

                            if (s_Body_ex[0] == "LICENSE_CHECK_SUCCESS")                            
                            {
                                bLicenseCheck = true;
                                LicCozySocket.Dispose();
                                return true;
                            }
						}
                    }
                }
                else                
                {
					bLicenseCheck = false;
					CozyMQ.Core.FileLogger.LogDebugSource("License Check() Failed RecvCount  :" + bPosition);
					LicCozySocket.Dispose();
					return false;
                }
            }
			else
			{

				bLicenseCheck = false;
				CozyMQ.Core.FileLogger.LogDebugSource("License Check() Failed Poll exit ");
				LicCozySocket.Dispose();
				return false;
			}
			// Reached when the header or the body status does not match what is expected.
			bLicenseCheck = false;
			CozyMQ.Core.FileLogger.LogDebugSource("License Check() Failed unexpected response ");
			LicCozySocket.Dispose();
			return false;
        }


        /// <summary>
        /// Tells the license server, on a fresh connection to LicEndPoint, that this application
        /// instance is releasing its license. It runs only after a successful LicenseCheck. Only
        /// ArgumentException is caught, and it is shown through CozyCallback.ShowErrorMessage; no
        /// reply is read.
        /// </summary>
        public void CloseLicenseCheck()
        {
            if (bLicenseCheck)
            {
				string sMacAddress;
				try
				{
                    string sPayload;

                    string sHead;

                    // Create a new socket and Connection to LicEndPoint



                    CozyDevice LicCozySocket = new CozyDevice("0");
                    LicCozySocket.Connect(LicEndPoint);

                   sMacAddress = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                              where nic.OperationalStatus == OperationalStatus.Up
                              select nic.GetPhysicalAddress().ToString())
                                  .FirstOrDefault();
                  // Unlike LicenseCheck, there is no fallback here when no address is found.
                  string  Macadd = string.Join(":", from z in Enumerable.Range(0, 6)
                                         select sMacAddress.Substring(z * 2, 2));

                    IPAddress _localIp = Dns.GetHostAddresses(Dns.GetHostName()).Where(
                                                        address => address.AddressFamily == AddressFamily.InterNetwork).First();
                    sPayload = _sAppName;
                    sPayload += "|";
                    sPayload += Macadd;
                    //Add Machine name
                    sPayload += "|";
                    sPayload += System.Environment.MachineName + "_" + System.Environment.UserName ;

                    // "R CMD_CLOSE_LICENSE_CHECK AppName|MACADD|MACHINENAME"

                    sHead = 'R'.ToString();
                    sHead += ' '.ToString();
                    sHead += "CMD_CLOSE_LICENSE_CHECK";

                    string AS = AesGcm256.AES_ENCRYPT(sPayload, COZY_SERVERPASSCODE);
                    byte[] bAS = new byte[AS.Length];
                    System.Text.Encoding.ASCII.GetBytes(AS, 0, AS.Length, bAS, 0);
                    CozyMQ.Core.FileLogger.LogDebugSource("CloseLicenseCheck : " + sPayload);
                    LicCozySocket.SendPayload("Ignore", sHead, bAS);
                    
                }
                catch (ArgumentException ex)
                {
                    CozyCallback.ShowErrorMessage("Request Error", ex.ToString());                   
                }



            }
        }


        /// <summary>
        /// Gets the connection streams.
        /// </summary>
        /// <returns>The connection streams.</returns>
        /// <param name="endpoint">Endpoint.</param>
        /// <param name="key">Key.</param>
        /// <param name="Connectionstring">Connectionstring.</param>
        public static bool GetConnectionStreams(string endpoint, string key, out string Connectionstring, string sAppName = "")
        {

            Connectionstring = "-1";
            bool recv_err = true;
            Socket socket = null;
            try
            {
                if (!string.IsNullOrEmpty(sAppName))
                {
                    _sAppName = sAppName;
                }
                Address svcAdress = new Address(endpoint);
                IPAddress ipAddress = svcAdress.ipAddress;

                int port = svcAdress.port;

               
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, port);
                
                // Create a TCP/IP streamSocket.
                CozyMQ.Core.FileLogger.LogDebugSource("Connecting to: " + ipAddress.ToString());
                
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;
                
                // Linger on with a 0 timeout makes Close reset the connection at once instead of
                // waiting to send.
                socket.LingerState = new LingerOption(true, 0);
                
                socket.Connect(remoteEP);                               
                                

                if (!socket.Connected)
                {
                    Connectionstring = "failed to connect : " + ipAddress.ToString();
                    CozyMQ.Core.FileLogger.LogErrorSource(Connectionstring);
                    // Reports failure by returning true with a message in Connectionstring.
                    return true;
                }

                // Encode the data string into a byte array.

                byte[] streamByteReq = System.Text.Encoding.ASCII.GetBytes(key.ToString());

                // Send the data through the streamSocket.
                socket.Send(streamByteReq);

                // Receive the handle table.  
                byte[] bytesReceived = new byte[4098];
                int bytesRecv = socket.Receive(bytesReceived);
                Connectionstring = System.Text.Encoding.ASCII.GetString(bytesReceived, 0, bytesRecv);
                int recvCount = bytesRecv;
                // Keeps reading until the accumulated text ends in '}' or the peer closes (0
                // bytes). A first read of 0 bytes stops at once because the count is tested before
                // the character index.
                while (recvCount > 0 && Connectionstring[Connectionstring.Length - 1] != '}')
                {
					recvCount = socket.Receive(bytesReceived);
					Connectionstring += System.Text.Encoding.ASCII.GetString(bytesReceived, 0, recvCount);
					bytesRecv += recvCount;
				}
                
             
                CozyMQ.Core.FileLogger.LogDebugSource("ConnectionStream: " + Connectionstring);
                
                recv_err = false;
                // When no further data is pending, the first byte of the request is sent back as
                // an end marker before closing.
                if (socket.Available == 0)
                {
					socket.Send(streamByteReq,0,1,SocketFlags.None);
					CozyMQ.Core.FileLogger.LogDebugSource("ConnectionStreams: end sent");
				}
                
				socket.Close();      
                
            }
            catch (SocketException ex)
            {
                if (socket != null)
                    socket.Close();

                if (recv_err == false)
                {
                    Connectionstring = "-1";                    
                    CozyMQ.Core.FileLogger.LogErrorSource("Send Close Message threw an error : "+ ex.Message);
                }
                else
                {
                    // Appends to the existing text, which is still "-1" or a partial reply.
                    Connectionstring += "GetConnectionStreams " + endpoint + " for : " + key + "  " + ex.Message;
                    CozyMQ.Core.FileLogger.LogErrorSource(Connectionstring);
                }
                return recv_err;
                

            }

            return false;
        }
		/// <summary>
		/// Connects a new device under a unique name. On success it registers the device in
		/// g_deviceMap, m_sockets and _SocketMap and returns true. An existing name returns false
		/// without connecting, and a failed connect calls the callback's Disconnected. The device
		/// is never added to the reconnect timers.
		/// </summary>
		public bool AddDevice(string sDeviceName, string sDeviceIpPort, CozyDeviceCallback objDeviceCallback, short shDeviceType = 2)
		{

            try
            {

                CozyMQ.Core.FileLogger.LogDebugSource("Add Device for :" + sDeviceName);

                CozyDevice pCozyDevice;

                if (!g_deviceMap.TryGetValue(sDeviceName, out pCozyDevice))

                {
                    pCozyDevice = new CozyDevice(sDeviceIpPort, objDeviceCallback, shDeviceType);
                    if (pCozyDevice.isConnected())
                    {
                        g_deviceMap.Add(sDeviceName, pCozyDevice);
                        m_sockets.Add(pCozyDevice);
                        _SocketMap.Add(pCozyDevice.clientSocket.socket, pCozyDevice);
                        CozyMQ.Core.FileLogger.LogDebugSource("Device :" + sDeviceName + " Connected SuccessFully");
                        return true;
                    }
                    else
                    {
                        CozyMQ.Core.FileLogger.LogErrorSource("AddDevice Failed :" + sDeviceIpPort);
                        pCozyDevice.objCallback = objDeviceCallback;
                        pCozyDevice.objCallback.Disconnected();

                    }


                }
            }
            catch (SocketException ex)
            {
                CozyMQ.Core.FileLogger.LogErrorSource("Cannot Add device : " +sDeviceName+  "Reason: " + ex.Message);
            }

			return false;
		}


		/// <summary>
		/// Returns null for unknown names; the send methods below then skip the send and still
		/// return 1.
		/// </summary>
		public CozyDevice getDevice (string sDeviceName)
		{
			CozyDevice pCozyDevice;

			if (g_deviceMap.TryGetValue (sDeviceName, out pCozyDevice)) 
			{
				return pCozyDevice;
			}
            return null;
                        						
		}
		public void SetClientServerKey(string sCsk)
		{
			_sClientServerKey = sCsk;
			// Logs the key value itself, unlike SetClientPrivateKey.
			CozyMQ.Core.FileLogger.LogDebugSource("Public Key: " + _sClientServerKey);
		}
		public void SetClientPrivateKey(string sCpk)
		{
			_sClientPrivateKey = sCpk;
			CozyMQ.Core.FileLogger.LogDebugSource("Private Key: set");
		}
		public void SetLogPathAndLevel(string sLogPath, LogLevel logLevel)
		{
			_sLogLevel = logLevel;
			_sLogPath = sLogPath;
			CozyMQ.Core.FileLogger.LogDebugSource("LogPath: " + _sLogPath);
			CozyMQ.Core.FileLogger.LogDebugSource("Log Level: " + _sLogLevel);

		}
		/// <summary>
		/// Joins the key fields as ASCII with byte 0xE3 between them, padding with "*" up to
		/// iSubstringSize fields. Example: ["A","B"] with size 3 gives A,0xE3,B,0xE3,*. All callers
		/// here pass the array length, so no padding occurs.
		/// </summary>
		public byte[] Form_Suscription_key (string[] sSubString, int iSubstringSize, int iTrieKeyField)

		{

			int iMaxSubs = iSubstringSize;
            List<byte> listByte = new List<byte>();
			for (int i = 0; i < iMaxSubs; i++) {
				if (i < sSubString.Length)					
                listByte.AddRange( System.Text.Encoding.ASCII.GetBytes (sSubString [i]));
				else
				listByte.AddRange( System.Text.Encoding.ASCII.GetBytes ("*"));
				
				if (i != iMaxSubs - 1)
                   listByte.Add((byte) 0xE3);
				
			}
            return listByte.ToArray();
            
		}

        /// <summary>
        /// Sets PauseSend on the device and returns true; unknown names return false. EndBatchSend
        /// flushes what was held.
        /// </summary>
        public bool BeginBatchSend(string sDeviceName)
        {
            CozyDevice pCozyDevice = getDevice(sDeviceName);
            if (pCozyDevice != null)
            {
                pCozyDevice.PauseSend = true;
                return pCozyDevice.PauseSend;
            }
            
            return false;

        }

        public bool EndBatchSend(string sDeviceName)
        {
            CozyDevice pCozyDevice = getDevice(sDeviceName);
            if (pCozyDevice != null)
            {
                // Returns PauseSend as left by FlushBuffer.
                pCozyDevice.FlushBuffer();
                return pCozyDevice.PauseSend;
            }
            return false;
        }

        /// <summary>
        /// Sends "R SUB" with the joined key and records the key in the callback's subscription
        /// map, which cozy_closure later walks to unsubscribe. Always returns 1.
        /// </summary>
        public int AddSubscription(string sDeviceName, string[] sSubString)
        {
            
            int iTrieKeyField = sSubString.Length;

            int iSubstringSize = iTrieKeyField;

            byte[] bSubString = Form_Suscription_key(sSubString, iSubstringSize, iTrieKeyField);
            
			
			
            String sMsg = "R SUB";
            
			if (getDevice(sDeviceName) != null)
			{
				getDevice(sDeviceName).DeviceMeters.SubAddedCount++;
				getDevice(sDeviceName).SendPayload(sDeviceName, sMsg, bSubString);

                getDevice(sDeviceName).objCallback.AddSubSCBmap(sSubString, null);
			}
            
            
            return 1;
			
		}

		/// <summary>
		/// Sends "R UNSUB" with a key built the same way as in AddSubscription. It decrements the
		/// subscription count but leaves the callback's subscription map unchanged.
		/// </summary>
		public int RemoveSubscription (string sDeviceName, string[] sSubString)
		{
			String sMsg = "R UNSUB";
			
			int iTrieKeyField = sSubString.Length;
			int  iSubstringSize = iTrieKeyField;
			
			
			byte[] bSubString = Form_Suscription_key(sSubString, iSubstringSize, iTrieKeyField);

			if (getDevice(sDeviceName) != null)
			{
				getDevice(sDeviceName).DeviceMeters.SubAddedCount--;
				getDevice(sDeviceName).SendPayload(sDeviceName, sMsg, bSubString);
			}
				
			return 1;			
		}

        /// <summary>
        /// Sends the payload with a header of "E " followed by the joined key bytes. Example: key
        /// ["A"] gives header bytes 'E',' ','A'.
        /// </summary>
        public int SendElseMessage(string sDeviceName, string[] sSubKey, byte [] bPayLoad)
        {
            if (getDevice(sDeviceName) != null)
            {
                int iMaxSubs = sSubKey.Length;

                int iSubstringSize = iMaxSubs;

                byte[] bSubString = Form_Suscription_key(sSubKey, iSubstringSize, iMaxSubs);

              
                // Mark ELSE in CIE
                byte [] sMsg = new byte[bSubString.Length + 2];
                System.Text.Encoding.ASCII.GetBytes("E ", 0, 2, sMsg, 0);
                System.Buffer.BlockCopy(bSubString, 0, sMsg, 2, bSubString.Length);

                getDevice(sDeviceName).DeviceMeters.ElseSentCount++;

                getDevice(sDeviceName).SendPayload(sDeviceName, sMsg, bPayLoad);
            }
            return 1;
        }

		/// <summary>
		/// Sends "R HND" with the ASCII handover key copied into a pooled Msg buffer;
		/// RemoveHandover mirrors it with "R UNHND".
		/// </summary>
		public int AddHandover (string sDeviceName, string sHandoverKey)
		{
			String sMsg = "R HND";

			Msg msgEbHandoverKey = new Msg();
			msgEbHandoverKey.InitPool(sHandoverKey.Length);
			System.Text.Encoding.ASCII.GetBytes(sHandoverKey, 0,sHandoverKey.Length, msgEbHandoverKey.Data, 0);

            if (getDevice(sDeviceName) != null)
                getDevice(sDeviceName).SendPayload(sDeviceName, sMsg, msgEbHandoverKey.Data);

            return 1;
		}

		public int RemoveHandover (string sDeviceName, string sHandoverKey)
		{
			String sMsg = "R UNHND";
			Msg msgEbHandoverKey = new Msg ();
			msgEbHandoverKey.InitPool(sHandoverKey.Length);
			System.Text.Encoding.ASCII.GetBytes(sHandoverKey, 0,sHandoverKey.Length, msgEbHandoverKey.Data, 0);


            if (getDevice(sDeviceName) != null)
                getDevice(sDeviceName).SendPayload(sDeviceName, sMsg, msgEbHandoverKey.Data);
            return 1;
		}

		//register for request
		public int AddRegistration (string sDeviceName, string sRequestName, short stType = 1)
		{
			// build msg
			string sMsg = "R REG";

			// Sized 20 bytes past the name so a mode constant can follow it in the same buffer.
			Msg msgEb = new Msg ();
			msgEb.InitPool (sRequestName.Length + 20); // extra space for FanOut Request append values later.

			System.Text.Encoding.ASCII.GetBytes (sRequestName, 0, sRequestName.Length, msgEb.Data, 0);
		
			// Type 1 appends COZY_REQUEST_FWD_ALL and type 2 appends COZY_REQUEST_ROUND_ROBIN
			// right after the name; any other type sends the name alone.
			if (stType == 1)
			{
				System.Text.Encoding.ASCII.GetBytes (CozyConstants.COZY_REQUEST_FWD_ALL, 0, CozyConstants.COZY_REQUEST_FWD_ALL.Length, msgEb.Data,
													 sRequestName.Length);
			
			}
			else if (stType == 2)			
			{
				System.Text.Encoding.ASCII.GetBytes (CozyConstants.COZY_REQUEST_ROUND_ROBIN, 0, CozyConstants.COZY_REQUEST_ROUND_ROBIN .Length,
													 msgEb.Data, sRequestName.Length);				
			}

			if (getDevice(sDeviceName) != null)
				getDevice(sDeviceName).SendPayload(sDeviceName, sMsg, msgEb.Data);

			return 1;
		}

		public int RemoveRegistration (string sDeviceName, string sRequestName)
		{
			string sMsg = "R UNREG";
			Msg msgEb = new Msg ();

			msgEb.InitPool (sRequestName.Length); 
			System.Text.Encoding.ASCII.GetBytes (sRequestName, 0, sRequestName.Length, msgEb.Data, 0);

			if (getDevice(sDeviceName) != null)
				getDevice(sDeviceName).SendPayload(sDeviceName, sMsg, msgEb.Data);

			return 1;
		}



		/// <summary>
		/// Header is "R " plus the request name; the optional echo-back bytes go to SendPayload
		/// with the body.
		/// </summary>
		public int SendRequest (string sDeviceName, string sRequestName, byte[] bSubString, byte[] bEchoback = null)
		{
			// build msg
			string sMsg = "R " + sRequestName;

			if (getDevice(sDeviceName) != null)
			{
				getDevice(sDeviceName).DeviceMeters.ReqSentCount++;
				getDevice(sDeviceName).SendPayload(sDeviceName, sMsg, bSubString, bEchoback);
			}
			return 1;
		}



		/// <summary>
		/// "S " marks a partial response and SendEndResponse uses "D " for the final one; both pass
		/// the optional id list to SendResponsePayload.
		/// </summary>
		public int SendResponse(string sDeviceName, string sRequestName, byte[] bPayLoad, List<Msg> lMsgEbId = null)
		{
			string sMsg = "S " + sRequestName;

			if (getDevice(sDeviceName) != null)
				getDevice(sDeviceName).SendResponsePayload(sDeviceName, sMsg, bPayLoad, lMsgEbId);
			return 1;
		}

		public int SendEndResponse(string sDeviceName, string sRequestName, byte[] bPayLoad, List<Msg> lMsgEbId = null)
		{
			string sMsg = "D " + sRequestName;

			if (getDevice(sDeviceName) != null)
				getDevice(sDeviceName).SendResponsePayload(sDeviceName, sMsg, bPayLoad, lMsgEbId);
			return 1;
		}


        /// <summary>
        /// Log verbosity; ERROR comes first and is the default in _sLogLevel.
        /// </summary>
        public enum LogLevel
        {
           ERROR,
           NORMAL,
           DEBUG
        };

	}
}
