/*
 * Turns a string into Base64 text protected by a password and back, with a fresh random salt and
 * IV on each call, so encrypting the same text twice gives different output. Encrypt writes salt,
 * IV and cipher text in that order, and Decrypt reads them back at the same fixed offsets.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CysaVik
{
    /// <summary>
    /// Keeps user passwords (SMTP, ZIP, PDF) in the settings files: AES with a key derived from the
    /// given password, stored as Base64 of salt, IV and cipher text.
    /// </summary>
    public static class AESEncryption
    {
        private const int cSaltLength = 16;

        private static Aes CreateAes(string password, byte[] salt)
        {
            var aes = Aes.Create();
            using (var keyDerivation = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                // 32 bytes make an AES-256 key; Decrypt derives the same key only with the same
                // password, salt and iteration count.
                aes.Key = keyDerivation.GetBytes(32);
            }
            return aes;
        }

        public static string Encrypt(string plainText, string password)
        {
            byte[] salt = new byte[cSaltLength];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            using (Aes aes = CreateAes(password, salt))
            using (var output = new MemoryStream())
            {
                // Salt and IV are stored unencrypted before the cipher text; e.g. "abc" gives 16
                // salt + 16 IV + 16 padded cipher bytes = 48 bytes, 64 Base64 characters.
                output.Write(salt, 0, salt.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var cryptoStream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] data = Encoding.UTF8.GetBytes(plainText ?? "");
                    cryptoStream.Write(data, 0, data.Length);
                }
                // ToArray is read after the CryptoStream is disposed, because disposing it writes
                // the final padded block.
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decrypt(string cipherText, string password)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[cSaltLength];
            Array.Copy(data, salt, cSaltLength);
            using (Aes aes = CreateAes(password, salt))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, cSaltLength, iv, 0, iv.Length);
                aes.IV = iv;
                int offset = cSaltLength + iv.Length;
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, offset, data.Length - offset);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
