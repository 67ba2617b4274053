using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Scanner
{
    /// <summary>
    /// Authenticated symmetric decryption of a Base64 text: the bytes are a clear payload of
    /// nonSecretPayloadLength bytes, a 16-byte IV, the AES-CBC cipher text (PKCS7) and a 32-byte
    /// HMAC-SHA256 tag over everything before it. A text whose tag does not match gives null.
    /// </summary>
    public static class Encryption
    {
        private const int IvBytes = 16;
        private const int TagBytes = 32;

        public static string SimpleDecrypt(string encryptedMessage, byte[] cryptKey, byte[] authKey, int nonSecretPayloadLength = 0)
        {
            if (string.IsNullOrWhiteSpace(encryptedMessage))
                throw new ArgumentException("Encrypted message required", "encryptedMessage");
            byte[] message = Convert.FromBase64String(encryptedMessage);
            if (message.Length < nonSecretPayloadLength + IvBytes + TagBytes)
                return null;

            using (HMACSHA256 hmac = new HMACSHA256(authKey))
            {
                byte[] tag = hmac.ComputeHash(message, 0, message.Length - TagBytes);
                int diff = 0;
                for (int i = 0; i < TagBytes; i++)
                    diff |= tag[i] ^ message[message.Length - TagBytes + i];
                if (diff != 0)
                    return null;
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = cryptKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] iv = new byte[IvBytes];
                Array.Copy(message, nonSecretPayloadLength, iv, 0, IvBytes);
                aes.IV = iv;
                int start = nonSecretPayloadLength + IvBytes;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                using (MemoryStream plain = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(plain, decryptor, CryptoStreamMode.Write))
                    {
                        cs.Write(message, start, message.Length - start - TagBytes);
                    }
                    return Encoding.UTF8.GetString(plain.ToArray());
                }
            }
        }
    }
}
