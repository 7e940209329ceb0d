/*
 * Encrypts and decrypts strings with AES. Both the key and the IV are derived by PBKDF2
 * (Rfc2898DeriveBytes) from a constant passphrase and a fixed salt. Text is handled as UTF-16
 * bytes (Encoding.Unicode) and ciphertext travels as Base64. Decrypt reverses Encrypt only while
 * both methods use the same passphrase, salt, encoding and derivation order.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Resto.Front.Api.DralaVan.Helpers {
    public static class EncryptionHelper {        
        private const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        public static string Encrypt(string clearText) {
            PluginContext.Log.Info("Encrypt");
            var clearBytes = Encoding.Unicode.GetBytes(clearText);
            using (var encryptor = Aes.Create()) {
                var pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] {0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c});
                // The 32-byte key (AES-256) is read first and the 16-byte IV next, from the same
                // derived-byte stream. Decrypt must read them in this order, or it ends up with a
                // different key and IV.
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (var ms = new MemoryStream()) {
                    using (var cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write)) {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        // Closing the CryptoStream writes the final padded block into the
                        // MemoryStream. ms.ToArray is only complete after this.
                        cs.Close();
                    }
                    clearText = System.Convert.ToBase64String(ms.ToArray());
                }
            }

            return clearText;
        }

        public static string Decrypt(string cipherText) {
            // Base64 never contains spaces, so each space is turned back into '+'. This repairs
            // text whose '+' characters became spaces, for example after URL form decoding.
            cipherText = cipherText.Replace(" ", "+");
            // Malformed Base64 makes FromBase64String throw a FormatException before any
            // decryption starts.
            var cipherBytes = System.Convert.FromBase64String(cipherText);
            using (var encryptor = Aes.Create()) {
                var pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] {0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c});
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (var ms = new MemoryStream()) {
                    using (var cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write)) {
                        cs.Write(cipherBytes, 0, cipherBytes.Length);
                        cs.Close();
                    }
                    cipherText = Encoding.Unicode.GetString(ms.ToArray());
                }
            }

            return cipherText;
        }
    }
}
