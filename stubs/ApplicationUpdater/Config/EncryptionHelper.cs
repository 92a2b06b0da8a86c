// Replacement for the maker's updater library (ApplicationUpdater) used by AutoSync here:
// encrypts the secrets kept in Settings.xml.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ApplicationUpdater.Config
{
    /// <summary>
    /// AES with a key derived from a fixed passphrase. The output is base64 of a random IV
    /// followed by the cipher text.
    /// </summary>
    public static class EncryptionHelper
    {
        private const string Passphrase = "AutoSync settings passphrase";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("AutoSync.Settings");

        public static string Encrypt(string text)
        {
            using (var aes = CreateAes())
            {
                aes.GenerateIV();
                using (var stream = new MemoryStream())
                {
                    stream.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(text);
                        crypto.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        public static string Decrypt(string text)
        {
            var data = Convert.FromBase64String(text);
            using (var aes = CreateAes())
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var bytes = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(bytes);
                }
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(Passphrase, Salt, 1000))
            {
                aes.Key = derive.GetBytes(32);
            }
            return aes;
        }
    }
}
