/*
 * Hashes text or bytes to an uppercase hexadecimal MD5 string, and builds random strings from a
 * chosen character set. The string overload of GetMD5 encodes its input as UTF-8 and passes it to
 * the byte overload. rand_string draws each character independently from the cryptographic random
 * number generator.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace NORNEZA.Infrastructure.Core
{
    public static class HashUtil
    {

        public static string GetMD5(string source)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(source);
            return GetMD5(bytes);
        }

        public static string GetMD5(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            using MD5 md5 = new MD5CryptoServiceProvider();

            // The input array is replaced by the 16-byte digest, so the result is always 32
            // characters; for example, digest bytes 0x0A, 0xFF render as "0AFF".
            bytes = md5.ComputeHash(bytes);

            foreach (byte b in bytes)
            {
                sb.AppendFormat("{0:X2}", b);
            }
            return sb.ToString();
        }

        public static string rand_string(int len = 8, RandomTypeEnum type = RandomTypeEnum.Hex, string addChars = "")
        {
            string charSet = "";
            switch (type)
            {
                case RandomTypeEnum.Alphabet:
                    charSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz" + addChars;
                    break;
                case RandomTypeEnum.Number:
                    // addChars is not appended here, so digits-only output ignores it.
                    charSet = "0123456789";
                    break;
                case RandomTypeEnum.Uppercase:
                    charSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ" + addChars;
                    break;
                case RandomTypeEnum.Lowercase:
                    charSet = "abcdefghijklmnopqrstuvwxyz" + addChars;
                    break;
                case RandomTypeEnum.Hex:
                    charSet = "0123456789ABCDEF" + addChars;
                    break;
                default:
                    // Any other enum value uses letters and digits without L, O, l, o, 0 and 1.
                    charSet = "ABCDEFGHIJKMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789" + addChars;
                    break;
            }
            char[] allChars = charSet.ToCharArray();
            StringBuilder sb = new StringBuilder(allChars.Length);
            for (int i = 0; i < len; i++)
            {
                sb.Append(allChars[RandomNumberGenerator.GetInt32(allChars.Length)]);
            }
            return sb.ToString();
        }
    }
}
