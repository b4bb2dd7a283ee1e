/*
 * Message transforms for control and payload frames. cozycrypto passes bytes through unchanged and
 * reports the source length, while LZ4_Compress LZ4-encodes payloads and decodes them into its
 * reusable bDst buffer.
 */
namespace CozyMQFramework
{
    public class cozycrypto
    {
        public byte[] bDst = new byte[CozyConstants.MAX_SIZE];

        public virtual byte[] CozyCryptoMessageEncrypt(byte[] bSrc)
        {
            return bSrc;
        }
        public virtual byte[] CozyCryptoMessageDecrypt(byte[] bSrc, ref int iDstLen)
        {
            iDstLen = bSrc.Length;
            return bSrc;
        }

        public virtual byte[] CozyCryptoMessageEncryptPayload(byte[] bSrc)
        {
            return bSrc;
        }
        public virtual byte[] CozyCryptoMessageDecryptPayload(byte[] bSrc, ref int iDstLen)
        {
            iDstLen = bSrc.Length;
            return bSrc;
        }
    }

    public class LZ4_Compress : cozycrypto
    {

        public override byte[] CozyCryptoMessageEncryptPayload(byte[] bSrc)
        {
            return LZ4.LZ4Codec.Encode(bSrc, 0, bSrc.Length);
        }
        /// <summary>
        /// Returns the shared bDst itself, usually longer than the data; iDstLen holds the count
        /// Decode returned, and the next call overwrites the array.
        /// </summary>
        public override byte[] CozyCryptoMessageDecryptPayload(byte[] bSrc, ref int iDstLen)
        {
            expand_if_needed(bSrc.Length);
            //a block decodes to at most 255 times its length: grow the buffer until it holds it
            while ((iDstLen = LZ4.LZ4Codec.Decode(bSrc, 0, bSrc.Length, bDst, 0, bDst.Length, false)) < 0 && bDst.Length < bSrc.Length * 255L)
                expand_if_needed(bDst.Length + 1);
            return bDst;
        }
        public void expand_if_needed(int size)
        {
            if (size > bDst.Length)
            {
                // Doubling MAX_SIZE also enlarges the buffer that later instances start with;
                // asking for 1001 bytes gives 2002.
                CozyConstants.MAX_SIZE = size * 2;
                bDst = new byte[CozyConstants.MAX_SIZE];
            }
        }
    }
}
