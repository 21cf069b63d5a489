/*
 * Turns text into an uppercase hexadecimal MD5 digest, and DES-encrypts UTF-8 text under a key
 * built from the first 8 characters of a passphrase, returning Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DotNet.Utilities
{
    public class Encrypt
    {
        public static string MD5(string text)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        //DES 加密, 以密钥的前8字节作为 Key 和 IV
        public static string EncryptKey(string text, string key)
        {
            // Throws for a key under 8 characters; only ASCII characters give the exact 8 UTF-8
            // bytes DES needs.
            byte[] keyBytes = Encoding.UTF8.GetBytes(key.Substring(0, 8));
            byte[] input = Encoding.UTF8.GetBytes(text);
            using (DES des = DES.Create())
            using (ICryptoTransform encryptor = des.CreateEncryptor(keyBytes, keyBytes))
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(input, 0, input.Length));
            }
        }
    }
}
