using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Crypto
{
    /// <summary>
    /// Decrypts the passwords that the Pelrarel API serves: Base64 of a 16-byte IV followed by
    /// the AES-256-CBC (PKCS7) ciphertext of the UTF-8 password, keyed by the SHA-256 of the passphrase
    /// (setting: PELRAREL_PASSWORD_KEY)
    /// </summary>
    public class PasswordCipher
    {
        internal static string Passphrase => Environment.GetEnvironmentVariable("PELRAREL_PASSWORD_KEY");

        public string Decrypt(string encrypted)
        {
            // Null or empty input comes back unchanged, before the key is read.
            if (string.IsNullOrEmpty(encrypted))
                return encrypted;

            byte[] data = Convert.FromBase64String(encrypted);
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                // With PELRAREL_PASSWORD_KEY unset, Passphrase is null and GetBytes throws.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Passphrase));
                // The first 16 bytes are the IV, and the rest is ciphertext.
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
