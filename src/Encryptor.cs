/*
 * Turns text into Base64 AES-256 CBC ciphertext and back, using one key derived from the fixed
 * password and salt strings and one fixed IV. Encrypt zero-pads the UTF-8 bytes to the 16-byte
 * block size. Decrypt reads with no padding and strips trailing zero characters, so output from
 * one method is meant for the other.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace ProfileGenerator
{
    public class Encryptor
    {
        #region Settings

        /// <summary>
        /// These inputs are shared by both methods, so changing any one makes earlier output
        /// undecryptable. The ASCII bytes of VIKey must be 16 long to match the 128-bit block.
        /// </summary>
        private static readonly string PasswordHash = "<password-placeholder>";
        private static readonly string SaltKey = "<salt-placeholder>";
        private static readonly string VIKey = "<iv-placeholder>";

        #endregion

        public static string Encrypt(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // PBKDF2 with its default iteration count yields 256 / 8 = 32 bytes, an AES-256 key.
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
          RijndaelManaged symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };

            var encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            byte[] cipherTextBytes;

            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // Flushing before ToArray writes the zero-padded last block into the stream.
                    // For example, 20 plaintext bytes become 32 ciphertext bytes, which are 44
                    // Base64 characters.
                    cryptoStream.FlushFinalBlock();
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return System.Convert.ToBase64String(cipherTextBytes);
        }

        public static string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = System.Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };

            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, symmetricKey.CreateDecryptor(keyBytes,Encoding.ASCII.GetBytes(VIKey)), CryptoStreamMode.Read);
            // CBC without padding keeps the length, so a buffer as long as the ciphertext holds
            // the whole result.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

             int decryptedByteCount = cryptoStream.ReadAtLeast(plainTextBytes, plainTextBytes.Length, false);
            memoryStream.Close();
            cryptoStream.Close();
            // This drops the zero padding; a plaintext that itself ended in NUL characters loses
            // them too.
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }

    }
}
