/*
 * Encrypts and decrypts strings with Rijndael, using a 32-byte key and 16-byte IV that
 * Rfc2898DeriveBytes derives in the constructor from one key string. Ciphertext travels as Base64,
 * and plaintext is encoded as UTF-8.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TortaNex.Handlers
{
    public class MessageEncrypt
    {
        private readonly byte[] _key;
        private readonly byte[] _iv;
        private readonly Rfc2898DeriveBytes _keyGenerator;
        public MessageEncrypt(string encryptionKey)
        {
            // The salt comes from the same string, so a given encryptionKey always yields the same
            // key and IV.
            var salt = Encoding.UTF8.GetBytes(encryptionKey);

            _keyGenerator = new Rfc2898DeriveBytes(encryptionKey, salt);
            _key = _keyGenerator.GetBytes(32);
            // Taken after the key from the same generator, so it holds the next 16 derived bytes.
            _iv = _keyGenerator.GetBytes(16);
        }

        public string EncryptMessage(string inputText)
        {
            return Encrypt(inputText);
        }

        public string DecryptMessage(string inputText)
        {
            return Decrypt(inputText);
        }

        private string Encrypt(string inputText)
        {
            // A 32-byte key selects AES-256 strength, and the 16-byte IV matches the default
            // 128-bit block size with CBC mode and PKCS7 padding.
            var rijndaelCipher = new RijndaelManaged
            {
                Key = _key,
                IV = _iv
            };

            var plainText = Encoding.UTF8.GetBytes(inputText);

            using (var encryptor = rijndaelCipher.CreateEncryptor())
            {
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(plainText, 0, plainText.Length);
                        // Writes the padded last block; without it ToArray would miss the final
                        // bytes.
                        csEncrypt.FlushFinalBlock();

                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
        }

        private string Decrypt(string inputText)
        {
            var rijndaelCipher = new RijndaelManaged();

            // Throws FormatException when the input is not valid Base64.
            var encryptedData = Convert.FromBase64String(inputText);

            using (var decryptor = rijndaelCipher.CreateDecryptor(_key, _iv))
            {
                using (var msDecrypt = new MemoryStream(encryptedData))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // The plaintext is never longer than the padded ciphertext, so this buffer
                        // always fits it.
                        var fromEncrypt = new byte[encryptedData.Length];

                        // The stream may return the plaintext in several reads.
                        int read = 0, chunk;
                        while ((chunk = csDecrypt.Read(fromEncrypt, read, fromEncrypt.Length - read)) > 0)
                        {
                            read += chunk;
                        }
                        // Decodes only the bytes actually read, not the unused tail of the buffer.
                        return Encoding.UTF8.GetString(fromEncrypt, 0, read);
                    }
                }
            }
        }
    }
}
