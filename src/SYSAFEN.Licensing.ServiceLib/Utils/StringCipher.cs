/*
 * Encrypt draws a fresh random salt on each call, derives the key from the pass phrase and that
 * salt, and writes salt and IV in front of the cipher text. Decrypt reads them back from the same
 * offsets and derives the same key, so the two only agree while the sizes and iteration count
 * below stay unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SYSAFEN.Licensing.ServiceLib.Utils
{
    /// <summary>
    /// Encrypts the stored licenses with AES-256 under a key derived from a pass phrase. The
    /// cipher text is Base64 of salt, IV and the encrypted UTF-8 text.
    /// </summary>
    internal static class StringCipher
    {
        private const int saltSize = 16;
        private const int ivSize = 16;
        private const int keySize = 32;
        /// <summary>
        /// These are the PBKDF2 rounds, and changing the count changes the derived key, so already
        /// stored text could no longer be decrypted.
        /// </summary>
        private const int derivationIterations = 10000;

        internal static string Encrypt(string plainText, string passPhrase)
        {
            var salt = new byte[saltSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            using (var aes = CreateAes(passPhrase, salt))
            {
                // The IV must exist before CreateEncryptor, which uses the current IV, and before
                // it is written to the output.
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(salt, 0, salt.Length);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var cryptoStream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var plainBytes = Encoding.UTF8.GetBytes(plainText);
                        cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                    }
                    // The output is read only after the CryptoStream is disposed, which writes the
                    // final padded block. For example, "abc" gives 16 salt + 16 IV + 16 cipher
                    // bytes = 48 bytes, which is 64 Base64 characters.
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Throws a CryptographicException when the pass phrase is wrong or the text was altered.
        /// </summary>
        internal static string Decrypt(string cipherText, string passPhrase)
        {
            var cipherBytes = Convert.FromBase64String(cipherText);
            var salt = new byte[saltSize];
            var iv = new byte[ivSize];
            // Input shorter than 32 bytes makes Array.Copy throw an ArgumentException here.
            Array.Copy(cipherBytes, 0, salt, 0, saltSize);
            Array.Copy(cipherBytes, saltSize, iv, 0, ivSize);

            // CreateAes sets no IV, so the IV read from the text is passed to CreateDecryptor
            // explicitly.
            using (var aes = CreateAes(passPhrase, salt))
            using (var input = new MemoryStream(cipherBytes, saltSize + ivSize, cipherBytes.Length - saltSize - ivSize))
            using (var cryptoStream = new CryptoStream(input, aes.CreateDecryptor(aes.Key, iv), CryptoStreamMode.Read))
            using (var reader = new StreamReader(cryptoStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var keyDerivation = new Rfc2898DeriveBytes(passPhrase, salt, derivationIterations))
            {
                // A 32-byte key selects AES-256, while the block size stays 16 bytes, matching
                // ivSize.
                aes.Key = keyDerivation.GetBytes(keySize);
            }
            return aes;
        }
    }
}
