/*
 * Hashes the encryptKey setting with SHA-256 to form a 256-bit AES key. The UTF-8 query string is
 * encrypted under Aes.Create's default CBC mode and PKCS7 padding with a fresh random IV, so equal
 * inputs give different outputs.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Core.Common
{
    /// <summary>
    /// Encrypts the landing-page query string with the key of the "encryptKey" setting (AES, URL-safe Base64).
    /// </summary>
    public class Encrypt
    {
        public string Encrypt_QueryString(string queryString)
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["encryptKey"]));
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(queryString);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                // The 16-byte IV leads the ciphertext. A 10-byte query gives 32 bytes, which is 44
                // Base64 characters, trimmed to 43.
                return Convert.ToBase64String(result).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
