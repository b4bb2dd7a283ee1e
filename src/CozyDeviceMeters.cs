/*
 * Holds one device's connection state and message counters as public fields; CozyDeviceCallback
 * updates the receive and connection fields.
 */
using System;

namespace CozyMQFramework
{
    public class CozyDeviceMeters
    {
        public String ConnectedTime;
        public bool bIsConnected;
        public long ReconCount;
        public long ReqSentCount;
        public long ElseSentCount;
        public long SubAddedCount;
        public long ReqRcvdCount;
        public long RespCount;
        public long EndRespCount;
        public long ElseMsgCount;

        public CozyDeviceMeters()
        {
            bIsConnected = false;
        }

        /// <summary>
        /// Zeroes every counter but leaves bIsConnected and ConnectedTime as they are.
        /// </summary>
        public void ResetStats()
        {
            ReconCount = 0;
            ReqSentCount = 0;
            ElseSentCount = 0;
            SubAddedCount = 0;
            ReqRcvdCount = 0;
            RespCount = 0;
            EndRespCount = 0;
            ElseMsgCount = 0;
        }

        /// <summary>
        /// Only the subscription count restarts on reconnect.
        /// </summary>
        public void ReconnectStats()
        {
            SubAddedCount = 0;
        }
    }
}
