using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IXVETRA
{
    /// <summary>
    /// The registry and message cipher behind Form1.Encode/Decode and ProductType.Decode:
    /// a key of keySize bits derived from the pass phrase and the salt with PasswordDeriveBytes
    /// (hashAlgorithm, passwordIterations), Rijndael in CBC mode with the 16-character ASCII
    /// init vector, UTF-8 plain text and base64 cipher text.
    /// </summary>
    public static class StringEncDec
    {
        /// <summary>
        /// Encrypts plainText; null gives null.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase, string saltValue, string hashAlgorithm,
                                     int passwordIterations, string initVector, int keySize)
        {
            if (plainText == null)
                return null;

            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] keyBytes = DeriveKey(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations, keySize);

            using (RijndaelManaged symmetricKey = new RijndaelManaged())
            {
                symmetricKey.Mode = CipherMode.CBC;
                using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                        cryptoStream.FlushFinalBlock();
                    }
                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Decrypts cipherText; null or empty gives null. Text that does not decrypt with this key
        /// (bad padding, not base64, or not UTF-8 once decrypted) throws CryptographicException.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase, string saltValue, string hashAlgorithm,
                                     int passwordIterations, string initVector, int keySize)
        {
            if (string.IsNullOrEmpty(cipherText))
                return null;

            byte[] cipherTextBytes;
            try
            {
                cipherTextBytes = Convert.FromBase64String(cipherText);
            }
            catch (FormatException x)
            {
                throw new CryptographicException("The cipher text is not valid base64: " + x.Message);
            }

            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            byte[] keyBytes = DeriveKey(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations, keySize);

            byte[] plainTextBytes;
            using (RijndaelManaged symmetricKey = new RijndaelManaged())
            {
                symmetricKey.Mode = CipherMode.CBC;
                using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                using (MemoryStream plainStream = new MemoryStream())
                {
                    cryptoStream.CopyTo(plainStream);
                    plainTextBytes = plainStream.ToArray();
                }
            }

            // a wrong key that happens to leave valid padding gives bytes that are almost never UTF-8
            UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
            try
            {
                return strictUtf8.GetString(plainTextBytes);
            }
            catch (DecoderFallbackException)
            {
                throw new CryptographicException("The cipher text does not decrypt to text with this key.");
            }
        }

        private static byte[] DeriveKey(string passPhrase, byte[] saltValueBytes, string hashAlgorithm,
                                        int passwordIterations, int keySize)
        {
            using (PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations))
            {
                return password.GetBytes(keySize / 8);
            }
        }
    }
}
