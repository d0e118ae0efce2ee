// Stand-in for the outside Netis.Core library (namespace Netis.Core.Crypto): reversible encryption
// of stored passwords (AES with a key derived from a fixed phrase, Base64 text).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Netis.Core.Crypto
{
    public class Smc
    {
        private static readonly byte[] salt = Encoding.UTF8.GetBytes("Netis.Core.Smc");
        private readonly byte[] key;
        private readonly byte[] iv;

        public Smc()
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes("Netis.Core.Crypto", salt, 1000))
            {
                key = derive.GetBytes(32);
                iv = derive.GetBytes(16);
            }
        }

        public string Encrypt(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform t = aes.CreateEncryptor(key, iv))
                return Convert.ToBase64String(t.TransformFinalBlock(data, 0, data.Length));
        }

        public string Decrypt(string text)
        {
            byte[] data = Convert.FromBase64String(text ?? string.Empty);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform t = aes.CreateDecryptor(key, iv))
                return Encoding.UTF8.GetString(t.TransformFinalBlock(data, 0, data.Length));
        }
    }
}
