// Stand-in for the lz4net package (LZ4.LZ4Codec), which is not served here:
// the two members the library calls, handing on to K4os.Compression.LZ4.
namespace LZ4
{
    public static class LZ4Codec
    {
        //returns the raw LZ4 block of input
        public static byte[] Encode(byte[] input, int inputOffset, int inputLength)
        {
            byte[] bOutput = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength)];
            int iLength = K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, bOutput, 0, bOutput.Length);
            System.Array.Resize(ref bOutput, iLength);
            return bOutput;
        }

        //returns the decoded length
        public static int Decode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, bool knownOutputLength)
        {
            return K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, outputOffset, outputLength);
        }
    }
}
