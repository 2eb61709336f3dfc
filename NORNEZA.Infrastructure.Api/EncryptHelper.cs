/*
 * Encrypts UTF-8 text with AES and PKCS7 padding and returns Base64, and turns such Base64 back
 * into text. Each call builds and disposes its own Aes object from the key, so calls share no
 * state. For example, 5 bytes of text pad to one 16-byte block, which is 24 Base64 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NORNEZA.Infrastructure.Api
{
    /// <summary>
    /// AES加解密：密钥为 key 的UTF-8字节（16个字符即AES-128），密文为Base64文本
    /// </summary>
    public static class EncryptHelper
    {
        public static string AesEncrypt(string plainText, string key)
        {
            using (var aes = Create(key))
            {
                var bytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(aes.EncryptEcb(bytes, PaddingMode.PKCS7));
            }
        }

        public static string AesDecrypt(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;
            using (var aes = Create(key))
            {
                var bytes = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(aes.DecryptEcb(bytes, PaddingMode.PKCS7));
            }
        }

        private static Aes Create(string key)
        {
            var aes = Aes.Create();
            // The key must come to 16, 24 or 32 UTF-8 bytes, or the Key setter throws; a multibyte
            // character counts as more than one byte.
            aes.Key = Encoding.UTF8.GetBytes(key);
            return aes;
        }
    }
}
