/*
 * Provides SHA-256 hex hashing and AES-256-GCM encryption of strings and byte arrays through
 * BouncyCastle. A caller's key of up to 32 bytes is expanded into a 32-byte AES key by
 * AES_Bit_Shift_Normailze_key. Every encrypt and decrypt overload pairs that key with the same
 * nonce constant and a 128-bit tag, so output from an encrypt overload decrypts with the matching
 * decrypt overload given the same key. AES_ENCRYPT and AES_DECRYPT wrap the string overloads for
 * ASCII text keys, and SHA_ENCRYPT chains getSHA256 a given number of times. Exceptions are
 * caught, and the string methods return an empty string instead of throwing.
 */
using System;
using System.Text;
using CozyMQSpace.Core.Utils;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;

namespace CozyMQFramework
{
    public class BCSHA256
    {
        /// <summary>
        /// Returns the SHA-256 of the key as 64 lowercase hex characters. Encoding.ASCII turns each
        /// non-ASCII character into '?' before hashing, so such characters all hash alike, and a
        /// null key throws from GetBytes.
        /// </summary>
        public static string getSHA256(string key)
        {
            //out length means
            //SHA-256 is 32 bytes
            //SHA-512 is 64 bytes
            int length_out_bytes = 32;

            //create the input byte array
            var input = System.Text.Encoding.ASCII.GetBytes(key);

            Sha256Digest sha256 = new Sha256Digest();
            byte[] out_bytes = new byte[sha256.GetDigestSize()];

            sha256.BlockUpdate(input, 0, input.Length);
            sha256.DoFinal(out_bytes, 0);

            System.Text.StringBuilder strbuilder = new System.Text.StringBuilder(length_out_bytes * 2);

            // The digest is always 32 bytes, so two hex digits per byte gives 64 characters.
            for (int idx = 0; idx < length_out_bytes; idx++)
            {
                strbuilder.AppendFormat("{0:x2}", out_bytes[idx]);
            }

            return strbuilder.ToString();
        }

    }

    public class AesGcm256
    {
        private AesGcm256()
        {
            //static class do not allocate it
        }

        /// <summary>
        /// One shared generator feeds both NewKey and NewIv.
        /// </summary>
        static readonly Org.BouncyCastle.Security.SecureRandom Random = new Org.BouncyCastle.Security.SecureRandom();
        public static readonly int NonceBitSize = 128;
        public static readonly int MacBitSize = 128;
        public static readonly int KeyBitSize = 256;

        /// <summary>
        /// 32 random bytes, from KeyBitSize 256 / 8.
        /// </summary>
        public static byte[] NewKey()
        {
            byte[] key = new byte[KeyBitSize / 8];
            Random.NextBytes(key);
            return key;
        }

        /// <summary>
        /// 16 random bytes, from NonceBitSize; none of the encrypt or decrypt methods here takes a
        /// nonce argument.
        /// </summary>
        public static byte[] NewIv()
        {
            byte[] iv = new byte[NonceBitSize / 8];
            Random.NextBytes(iv);
            return iv;
        }

        /// <summary>
        /// Builds the 32-byte AES key. An input byte at an even index is shifted left 2 and one at
        /// an odd index is shifted right 3, keeping only the low 8 bits, and positions past the
        /// input are filled from the same positions of byteShiftArray. Input byte 0x41 gives 0x04
        /// at index 0 (0x104 truncated) and 0x08 at index 1. An input longer than 32 bytes throws
        /// IndexOutOfRangeException at index 32, and an empty input yields a copy of
        /// byteShiftArray.
        /// </summary>
        public static byte[] AES_Bit_Shift_Normailze_key(byte[] bytesToBeShifted)
        {
            int keyLen = 32;
            byte[] byteShiftArray = {0x65,0x66,0x67,0x68,0x69,0x6A,0x6B,0x6C,0x6D,0x6E,
                                    0x6F,0x70,0x71,0x72,0x73,0x74,0x75,0x76,0x77,0x78,
                                    0x79,0x7A,0x7B,0x7C,0x7D,0x7E,0x7F,0x80,0x81,0x82,0x83,0x84};
            byte[] normalizeByte = new byte[keyLen];

            int i = 0;
            for (i = 0; i < bytesToBeShifted.Length; i++)
            {
                if ((i % 2) == 0)
                {
                    normalizeByte[i] = (byte)((bytesToBeShifted[i]) << 2);
                }
                else
                {
                    normalizeByte[i] = (byte)((bytesToBeShifted[i]) >> 3);
                }
            }

            // i now equals the input length, so this copies the table's tail from where the
            // shifted bytes stop; with 10 input bytes it copies 22 bytes into positions 10 to 31.
            Buffer.BlockCopy(byteShiftArray, i, normalizeByte, i, keyLen - i);
            return normalizeByte;
        }

        /// <summary>
        /// Parses each pair of hex digits into one byte, high nibble first, so "A5" gives 10
        /// &lt;&lt; 4 | 5 = 165. An odd trailing character is ignored, and any non-hex character
        /// throws FormatException.
        /// </summary>
        public static byte[] HexToByte(string hexStr)
        {
            byte[] bArray = new byte[hexStr.Length / 2];

            for (int i = 0; i < (hexStr.Length / 2); i++)
            {
                Byte firstNibble = Byte.Parse(hexStr.Substring((2 * i), 1), System.Globalization.NumberStyles.HexNumber); // [x,y)
                Byte secondNibble = Byte.Parse(hexStr.Substring((2 * i) + 1, 1), System.Globalization.NumberStyles.HexNumber);
                int finalByte = secondNibble | (firstNibble << 4); // bit-operations only with numbers, not bytes.
                bArray[i] = (byte)finalByte;
            }

            return bArray;
        }

        /// <summary>
        /// Uppercase, two digits per byte, with the string rebuilt by concatenation for each byte.
        /// </summary>
        public static string toHex(byte[] data)
        {
            string str = string.Empty;
            foreach (byte b in data)
            {
                str += b.ToString("X2");
            }
            return str;
        }

        /// <summary>
        /// Writes each character's UTF-16 code in lowercase hex with at least two digits. 'A' gives
        /// "41", but a code above 0xFF such as 0x20AC gives the four digits "20ac", so the output
        /// can't be split back at fixed widths.
        /// </summary>
        public static string toHex(string asciiString)
        {
            string hex = string.Empty;
            foreach (char c in asciiString)
            {
                hex += String.Format("{0:x2}", (uint)c);
            }
            return hex;
        }

        /// <summary>
        /// Normalizes the key, UTF-8 encodes the text and runs AES-GCM with the fixed nonce, a
        /// 128-bit tag and no associated data, returning Base64 of ciphertext plus tag. A 5-byte
        /// text gives 21 bytes, which is 28 Base64 characters. Any exception, including a key over
        /// 32 bytes, is printed to the console and yields an empty string.
        /// </summary>
        public static string encrypt(String PlainText, byte[] key)
        {
            var ReturnValue = string.Empty;

            try
            {
                byte[] normailzeKey = AES_Bit_Shift_Normailze_key(key);
                byte[] mseg = Encoding.UTF8.GetBytes(PlainText);
                // The same nonce constant appears in every encrypt and decrypt method; changing it
                // in one place stops the others from decrypting that output.
                byte[] nonce = HexToByte("D2D6A3D98346956B22CA59795E4A181C");
                //Create Authenitcated encryption cipher
                //http://msdn.microsoft.com/en-us/magazine/dn451449.aspx
                var cipher = new GcmBlockCipher(new AesFastEngine());

                var parameters = new AeadParameters(new KeyParameter(normailzeKey), MacBitSize, nonce, null);
                cipher.Init(true, parameters);
                // In encryption mode GetOutputSize adds the 16-byte tag to the input length.
                // ProcessBytes writes what it can, and DoFinal appends the rest and the tag at
                // offset length.
                byte[] encryptedBytes = new byte[cipher.GetOutputSize(mseg.Length)];
                int length = cipher.ProcessBytes(mseg, 0, mseg.Length, encryptedBytes, 0);
                cipher.DoFinal(encryptedBytes, length);

                ReturnValue = Convert.ToBase64String(encryptedBytes, Base64FormattingOptions.None);

            }
            catch (Exception e1)
            {
                Console.WriteLine(e1.Message);
                Console.WriteLine(e1.StackTrace);
            }

            return ReturnValue;
        }

        /// <summary>
        /// Same as the string overload but on raw bytes, with no Base64 step; exceptions are
        /// printed to the console and not rethrown.
        /// </summary>
        public static byte[] encrypt(byte[] plainBytes, byte[] key)
        {
            byte[] ReturnValue = null;

            try
            {
                byte[] nonce = HexToByte("D2D6A3D98346956B22CA59795E4A181C");

                byte[] normailzeKey = AES_Bit_Shift_Normailze_key(key);

                //Create Authenitcated encryption cipher
                //http://msdn.microsoft.com/en-us/magazine/dn451449.aspx
                var cipher = new GcmBlockCipher(new AesFastEngine());

                var parameters = new AeadParameters(new KeyParameter(normailzeKey), MacBitSize, nonce, null);
                cipher.Init(true, parameters);
                ReturnValue = new byte[cipher.GetOutputSize(plainBytes.Length)];
                int length = cipher.ProcessBytes(plainBytes, 0, plainBytes.Length, ReturnValue, 0);
                cipher.DoFinal(ReturnValue, length);
            }
            catch (Exception e1)
            {
                Console.WriteLine(e1.Message);
                Console.WriteLine(e1.StackTrace);
            }

            return ReturnValue;
        }

        /// <summary>
        /// Reverses the string encrypt: it Base64-decodes, decrypts, and strips trailing carriage
        /// returns, line feeds and NULs from the UTF-8 text. Invalid Base64, a wrong key or altered
        /// data all give an empty string, the last two because DoFinal throws when the tag does not
        /// match.
        /// </summary>
        public static string decrypt(String EncryptedText, byte[] key)
        {
            var ReturnValue = String.Empty;

            try
            {
                byte[] nonce = HexToByte("D2D6A3D98346956B22CA59795E4A181C");
                byte[] normailzeKey = AES_Bit_Shift_Normailze_key(key);
                byte[] encryptedBytes = System.Convert.FromBase64String(EncryptedText);

                var cipher = new GcmBlockCipher(new AesFastEngine());
                var parameters = new AeadParameters(new KeyParameter(normailzeKey), MacBitSize, nonce, null);
                cipher.Init(false, parameters);
                // In decryption mode GetOutputSize subtracts the 16-byte tag, so 21 input bytes
                // give a 5-byte buffer.
                byte[] PlainTextBytes = new byte[cipher.GetOutputSize(encryptedBytes.Length)];
                int Length = cipher.ProcessBytes(encryptedBytes, 0, encryptedBytes.Length, PlainTextBytes, 0);
                cipher.DoFinal(PlainTextBytes, Length);

                ReturnValue = Encoding.UTF8.GetString(PlainTextBytes).TrimEnd("\r\n\0".ToCharArray());

            }
            catch (Exception e1)
            {
                Console.WriteLine(e1.Message);
                Console.WriteLine(e1.StackTrace);
            }

            return ReturnValue;

        }

        /// <summary>
        /// Raw-byte decrypt; any failure, including a tag mismatch, explicitly returns null.
        /// </summary>
        public static byte[] decrypt(byte[] encryptedBytes, byte[] key)
        {
            byte[] ReturnValue = null;

            try
            {
                byte[] nonce = HexToByte("D2D6A3D98346956B22CA59795E4A181C");
                byte[] normailzeKey = AES_Bit_Shift_Normailze_key(key);

                var cipher = new GcmBlockCipher(new AesFastEngine());
                var parameters = new AeadParameters(new KeyParameter(normailzeKey), MacBitSize, nonce, null);
                cipher.Init(false, parameters);

                ReturnValue = new byte[cipher.GetOutputSize(encryptedBytes.Length)];
                int Length = cipher.ProcessBytes(encryptedBytes, 0, encryptedBytes.Length, ReturnValue, 0);
                cipher.DoFinal(ReturnValue, Length);

            }
            catch (Exception e1)
            {
                ReturnValue = null;
                Console.WriteLine(e1.Message);
                Console.WriteLine(e1.StackTrace);
            }

            return ReturnValue;

        }

        /// <summary>
        /// Turns the key string into one byte per character with ASCII and calls the string
        /// encrypt. A null key is caught here and a null input inside encrypt, and both give an
        /// empty string.
        /// </summary>
        public static string AES_ENCRYPT(string strInput, string strKey)
        {

            try
            {
                byte[] strEncryptKey = new byte[strKey.Length];
                System.Text.Encoding.ASCII.GetBytes(strKey, 0, strKey.Length, strEncryptKey, 0);

                return (encrypt(strInput, strEncryptKey));
            }
            catch
            {
                return string.Empty;
            }

        }
        /// <summary>
        /// Mirror of AES_ENCRYPT: the same key string yields the same normalized key and so
        /// decrypts its output.
        /// </summary>
        public static string AES_DECRYPT(string strInput, string strKey)
        {
            try
            {
                byte[] strEncryptKey = new byte[strKey.Length];
                System.Text.Encoding.ASCII.GetBytes(strKey, 0, strKey.Length, strEncryptKey, 0);

                return (decrypt(strInput, strEncryptKey));

            }
            catch
            {
                return string.Empty;
            }

        }


        /// <summary>
        /// Hashes the input ShaLevel times, each round hashing the previous round's 64-character
        /// hex string, so level 2 returns getSHA256(getSHA256(input)). Null or empty input, or a
        /// level of 0 or less, returns an empty string.
        /// </summary>
        public static string SHA_ENCRYPT(string strInput, int ShaLevel)
        {
            if (string.IsNullOrEmpty(strInput))
                return string.Empty;

            if (ShaLevel <= 0)
                return string.Empty;

            string strTempInput = strInput;

            while (ShaLevel > 0)
            {
                strTempInput = BCSHA256.getSHA256(strTempInput);
                ShaLevel--;
            }

            return strTempInput;

        }

    }
}
