namespace CozyMQFramework
{
    public class CozyConstants
    {
        //size of the decompression buffer, grown by LZ4_Compress.expand_if_needed
        public static int MAX_SIZE = 1024 * 1024;

        //digits of cozyMain.encoderadix64
        public static readonly char[] chardigit = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-_".ToCharArray();

        //markers written by cozyMain.AddRegistration after the request name
        public const string COZY_REQUEST_FWD_ALL = "|FWD_ALL";
        public const string COZY_REQUEST_ROUND_ROBIN = "|ROUND_ROBIN";
    }
}
