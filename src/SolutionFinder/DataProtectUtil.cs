using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace HPUpdate
{
    /// <summary>
    /// 
    /// Handles Encryption/Decryption of stored data using RC2
    /// 
    /// </summary>
    /// 
    public class DataProtectUtil
    {
        /// <summary>
        /// Returns Base64 of the IV followed by the RC2-CBC ciphertext of the text written as
        /// UTF-16 big-endian. Any failure yields an empty string rather than an exception.
        /// </summary>
        public static string Encrypt(string original)
        {
            string EncryptStr = string.Empty;
            try
            {
                byte[] key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
                EncryptStr = Convert.ToBase64String(EncryptStringToBytes_Rc2(original, key));
            }
            catch (Exception)
            {
            }
            return EncryptStr;
        }

        /// <summary>
        /// Reverses Encrypt. Bad Base64, input shorter than one block, or anything else that fails
        /// to decrypt returns an empty string.
        /// </summary>
        public static string Decrypt(string content)
        {
            string DecryptStr = string.Empty;
            try
            {
                // The encrypted package includes the IV at the start of the encrypted package.
                // The IV is the first block of the encrypted package.
                // The rest is the encrypted text.
                byte[] key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
                byte[] fromEncrypt = Convert.FromBase64String(content);
                DecryptStr = DecryptStringFromBytes_Rc2(fromEncrypt, key);
            }
            catch (Exception)
            {
            }
            return DecryptStr;
        }
        #region private

        #region RC2 method
        /// <summary>
        /// Expects the first BlockSize/8 bytes to be the IV and the rest to be ciphertext. RC2
        /// blocks are 64 bits, so the IV is 8 bytes.
        /// </summary>
        private static string DecryptStringFromBytes_Rc2(byte[] cipherTextCombined, byte[] Key)
        {
            // Declare the RC2 object
            // used to decrypt the data.
            string original = null;
            using (RC2 RC2Alg = RC2.Create())
            {
                // Must match the CBC mode used by EncryptStringToBytes_Rc2.
                RC2Alg.Mode = CipherMode.CBC;
                RC2Alg.Key = Key;

                // Create an array of bytes to hold the IV.
                // This array is the length of the
                // number of bytes in the Block size of the RC2Alg object divided by the number of bits
                // in a byte. The Block size for this object is a constant containing the size in bits of
                // a encrypting block for the object.
                byte[] IV = new byte[RC2Alg.BlockSize / 8];

                // Create an array of bytes to hold the encrypted text.
                // This array is the length of the parameter passed to this method minus the number of bytes in the IV.
                byte[] cipherText = new byte[cipherTextCombined.Length - IV.Length];

                // Copy the bytes from the parameter passed to this method that represent the IV into the IV array
                // and the remaining bytes into the cipherText array.
                Array.Copy(cipherTextCombined, IV, IV.Length);
                Array.Copy(cipherTextCombined, IV.Length, cipherText, 0, cipherText.Length);

                RC2Alg.IV = IV;

                // Create a decrytor to perform the stream transform.
                // Get the KEY and IV from the Rc2 encrypted value itself.
                ICryptoTransform decryptor = RC2Alg.CreateDecryptor(RC2Alg.Key, RC2Alg.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            original = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return original;
        }

        /// <summary>
        /// Generates RC2 encrypted text with given byte key
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="Key"></param>
        /// <returns></returns>
        private static byte[] EncryptStringToBytes_Rc2(string plainText, byte[] Key)
        {
            // Declare the RC2 object
            // used to encrypt the data.
            byte[] encryptedBytes;
            byte[] IV;
            // A fresh random IV per call makes equal inputs encrypt differently, which is why the
            // IV is stored with the ciphertext.
            using (RC2 RC2Alg = RC2.Create())
            {
                RC2Alg.Key = Key;
                RC2Alg.GenerateIV();

                IV = RC2Alg.IV;
                RC2Alg.Mode = CipherMode.CBC;
                // Create a encryptor to perform the stream transform.
                ICryptoTransform encryptor = RC2Alg.CreateEncryptor(RC2Alg.Key, IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var sw = new StreamWriter(csEncrypt, System.Text.Encoding.BigEndianUnicode))
                        {
                            //Write all data to the stream.
                            sw.Write(plainText);
                        }
                        // Read only after the writer's using block ends, since disposing it
                        // flushes the final padded block; ToArray still works on the closed
                        // MemoryStream. Example: 6 bytes of text pad to 8, so the result is 8 IV +
                        // 8 = 16 bytes, or 24 Base64 characters.
                        encryptedBytes = msEncrypt.ToArray();
                    }
                }
            }

            // Create the final bytes as a concatenation of the random IV and the encrypted bytes.
            byte[] result = new byte[IV.Length + encryptedBytes.Length];
            // The layout must stay IV first, then ciphertext, because DecryptStringFromBytes_Rc2
            // splits it that way.
            System.Buffer.BlockCopy(IV, 0, result, 0, IV.Length);
            System.Buffer.BlockCopy(encryptedBytes, 0, result, IV.Length, encryptedBytes.Length);

            return result;
        }
        #endregion

        #endregion
    }
}
