using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvroNo
{
    /// <summary>
    /// The StringCipher class provides a variety of methods for encrypting decrypting stirngs
    /// using the Aes method of encryption and decryption. Reference for implementation from 
    /// http://stackoverflow.com/questions/10168240/encrypting-decrypting-a-string-in-c/10177020#10177020.
    /// </summary>
    public static class StringCipher
    {
        // This constant is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        private const int keysize = 256;

        // Initialization vector used for encryption and decryption.
        private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("tu89geji340t89u2");

        /// <summary>
        /// The encrypt method encrypts the plain text with a key derived from the pass phrase.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            // Looking at the initVectorBytes array is a good starting point. It is a set 
            // number of bytes that will be used as part of the encryption process. 
            // It has to be 16 bytes long and should appear to be jibberish

            // Convert our plaintext into a byte array.
            // Let us assume that plaintext contains UTF8-encoded characters.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // A null salt means the same pass phrase always yields the same key.
            using (var password = new PasswordDeriveBytes(passPhrase, null))
            {
                // 256 / 8 = 32 bytes, giving an AES-256 key.
                byte[] keyBytes = password.GetBytes(keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    // CBC needs the 16-byte initVectorBytes, and because this IV is fixed, equal
                    // plaintexts with the same pass phrase give equal ciphertexts.
                    symmetricKey.Mode = CipherMode.CBC;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor,
                                CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // Writes the final padded block; without it the last block would
                                // be missing from memoryStream.
                                cryptoStream.FlushFinalBlock();
                                // We're done. Convert the encrypted data in memoryStream to String and return it.
                                return Convert.ToBase64String(memoryStream.ToArray());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Decrypt method takes 2 strings and uses them to decrypt
        /// a defined string and return a clear text value.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            // Looking at the initVectorBytes array is a good starting point. It is a set 
            // number of bytes that will be used as part of the encryption process. 
            // It has to be 16 bytes long and should appear to be jibberish.

            // Convert our ciphertext into a byte array.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            // Must derive the key exactly as Encrypt does, with the same pass phrase and null
            // salt, or decryption fails.
            using (var password = new PasswordDeriveBytes(passPhrase, null))
            {
                byte[] keyBytes = password.GetBytes(keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // Ciphertext length is an upper bound, since padding only makes
                                // ciphertext longer than the plaintext.
                                byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                                // Uses the single Read's returned count, not the buffer length, so
                                // padding bytes and unused buffer space are never decoded.
                                int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                // We're done. Convert the decrypted bytes to String and return it.
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }
    }
}
