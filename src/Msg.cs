using System;

namespace CozyMQSpace.Core.Utils
{
    //One frame of a message
    public class Msg
    {
        public byte[] Data;

        public void InitPool(int size)
        {
            Data = new byte[size];
        }

        //copies len bytes of src into Data at offset
        public void Put(byte[] src, int offset, int len)
        {
            Buffer.BlockCopy(src, 0, Data, offset, len);
        }
    }
}
