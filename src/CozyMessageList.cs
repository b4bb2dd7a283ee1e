/*
 * Holds the frames of one received message and reads them by position from the end. The payload is
 * last, the control frame is second-last and UniqMsg is third-last, while EchoBack and Identity
 * both return the fourth-last frame. The list is created on first use, and CopyMsg replaces its
 * contents with the frames a receive callback hands over. The Is* checks read the control frame's
 * first byte.
 */
using System;
using System.Collections.Generic;
using CozyMQSpace.Core.Utils;

namespace CozyMQFramework
{
    //Holds the frames of a message.
    //Message object is a base class used to create Request, Response and Stream Callback Functions
    public class CozyMessageList
    {
        private List<Msg> _lMsg;

        public List<Msg> lMsg
        {
            get
            {
                if (_lMsg == null)
                {
                    _lMsg = new List<Msg>();
                }

                return _lMsg;
            }
        }

        public int MsgCount
        {
            get
            {
                return lMsg.Count;
            }
        }

        /// <summary>
        /// With five frames the payload is index 4, control is 3, UniqMsg is 2, and EchoBack and
        /// Identity are 1, while index 0 has no accessor. Too few frames give null.
        /// </summary>
        public byte[] PayLoad
        {
            get
            {
                if (MsgCount < 2)
                    return (null);
                else
                    return lMsg[MsgCount - 1].Data;
            }
        }

        public byte[] ControlMsg
        {
            get
            {
                if (MsgCount < 2)
                    return (null);
                else
                    return lMsg[MsgCount - 2].Data;
            }
        }

        public byte[] UniqMsg
        {
            get
            {
                if (MsgCount < 3)
                    return (null);
                else
                    return lMsg[MsgCount - 3].Data;
            }
        }

        public byte[] EchoBack
        {
            get
            {
                if (MsgCount < 4)
                    return (null);
                else
                    return lMsg[MsgCount - 4].Data;
            }
        }

        public byte[] Identity
        {
            get
            {
                if (MsgCount < 4)
                    return (null);
                else
                    return lMsg[MsgCount - 4].Data;
            }
        }

        #region Public Methods

        //Clears the message list
        public void MsgInit()
        {
            // Either way the list ends empty and non-null.
            if (_lMsg != null)
            {
                _lMsg.Clear();
            }

            if (_lMsg == null)
            {
                _lMsg = new List<Msg>();
            }
        }

        //Copies msg from a List<Msg>. Usually used by callback funcrtions to copy the rcvd message
        public void CopyMsg(List<Msg> lTemp)
        {
            if (_lMsg != null)
            {
                _lMsg.Clear();
            }

            if (_lMsg == null)
            {
                _lMsg = new List<Msg>();
            }

            int i = 0;
            while (i < lTemp.Count)
            {
                lMsg.Add(lTemp[i]);
                i++;
            }
        }

        /// <summary>
        /// Takes the first iRecvCount entries, not the array length; a count past the end of the
        /// array throws IndexOutOfRangeException.
        /// </summary>
        public void CopyMsg(Msg[] msg, int iRecvCount)
        {
            if (_lMsg != null)
            {
                _lMsg.Clear();
            }

            if (_lMsg == null)
            {
                _lMsg = new List<Msg>();
            }

            int i = 0;
            while (i < iRecvCount)
            {
                lMsg.Add(msg[i]);
                i++;
            }
        }

        /// <summary>
        /// With fewer than two frames ControlMsg is null and this throws NullReferenceException.
        /// The byte is compared with the character's code, so 'S' matches 83.
        /// </summary>
        public virtual bool IsResponse()
        {
            return ControlMsg[0] == 'S';
        }

        public virtual bool IsEndofResponse()
        {
            return ControlMsg[0] == 'D';
        }

        public virtual bool IsRequest()
        {
            return ControlMsg[0] == 'R';
        }


        #endregion

    }


}
