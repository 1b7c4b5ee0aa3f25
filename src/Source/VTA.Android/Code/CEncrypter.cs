/*
 * Wraps AES so a byte array can be turned into Base64 ciphertext and back, using a key and IV that
 * the constructor decodes from Base64 app string resources. EncryptDecrypt is the entry point. To
 * encrypt, it reads the input as UTF-8 text, AES-encrypts it and returns the Base64 string as
 * UTF-8 bytes. To decrypt, it expects exactly that form, undoes the Base64, decrypts, and returns
 * the plaintext as UTF-8 bytes. Failures go to App.HandleError instead of being thrown, so callers
 * get null or a one-byte array rather than an exception.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace VTA
{
    public class CEncrypter
    {
        /// <summary>
        /// Only the constructor sets the key and IV; if resource decoding fails both stay null, so
        /// every later call fails the argument checks and yields null.
        /// </summary>
        private byte[] m_key;
        private byte[] m_vektor;
        
        /// <summary>
        /// Strips 25 characters: the first 10, then 5 starting at what was index 20, then the last
        /// 10, so a 40-character input leaves 15. Inputs shorter than 25 characters throw inside
        /// the try and produce null.
        /// </summary>
        private string MakeCorrectData(string sData)
        {
            try
            {
                sData = sData.Remove(0, 10);
                sData = sData.Remove(10, 5); // 15 chars aren't essential
                sData = sData.Remove(sData.Length - 10, 10);
                return sData;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return null;
        }

        
        private byte[] AesEncryptStringToBytes(string plainText, byte[] key, byte[] iv)
        {
            try
            {
                // Empty text is rejected like null, so encrypting a zero-length array returns null
                // rather than a ciphertext.
                if (plainText == null || plainText.Length <= 0)
                {
                    throw new ArgumentNullException("plainText");
                }
                if (key == null || key.Length == 0)
                {
                    throw new ArgumentNullException("key");
                }
                if (iv == null || iv.Length == 0)
                {
                    throw new ArgumentNullException("iv");
                }
                byte[] encrypted;

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = key;
                    aesAlg.IV = iv;
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        // The writer must be disposed before ToArray, because disposing the
                        // CryptoStream flushes the final padded block. Aes defaults to CBC with
                        // PKCS7, so 5 input bytes become 16 cipher bytes, which are 24 Base64
                        // characters.
                        using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        encrypted = msEncrypt.ToArray();
                        encrypted = Encoding.UTF8.GetBytes(Convert.ToBase64String(encrypted));
                    }
                }
                return encrypted;
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
            return null;
        }

        
        private byte[] AesDecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
        {
            try
            {
                if (cipherText == null || cipherText.Length == 0)
                {
                    throw new ArgumentNullException("cipherText");
                }
                if (key == null || key.Length == 0)
                {
                    throw new ArgumentNullException("key");
                }
                if (iv == null || iv.Length == 0)
                {
                    throw new ArgumentNullException("iv");
                }
                string plaintext = null;

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = key;
                    aesAlg.IV = iv;
                    using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                    {
                        using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }

                // A wrong key, a wrong IV or altered ciphertext usually surfaces as a
                // CryptographicException during ReadToEnd, which is caught here and yields null.
                return Encoding.UTF8.GetBytes(plaintext);
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return null;
        }

        private byte[] encryptdecrypt(byte[] data, bool bEncrypt = true, bool bShowException = true)
        {
            // This value is returned only when this method's own steps throw, such as on invalid
            // Base64 input; failures inside the AES helpers come back as null instead.
            byte[] arrDecrypt = new byte[1];

            try
            {
                if (bEncrypt)
                {
                    byte[] ciphertextBytes = AesEncryptStringToBytes(Encoding.UTF8.GetString(data, 0, data.Length), m_key, m_vektor);
                    return ciphertextBytes;
                }
                else
                {
                    data = Convert.FromBase64String(Encoding.UTF8.GetString(data, 0, data.Length));
                    byte[] ciphertextBytes = AesDecryptStringFromBytes(data, m_key, m_vektor);
                    return ciphertextBytes;
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }

            return arrDecrypt;
        }

        public byte[] EncryptDecrypt(byte[] arrData, bool bEncrypt = true, bool bShowException = true)
        {
            return encryptdecrypt(arrData, bEncrypt, bShowException);
        }

        public CEncrypter()
        {
            try
            {
                string sKey = App.GetString(AppStringResources.APP_KEY);
                string sVector = App.GetString(AppStringResources.APP_VECTOR);

                // Aes accepts only 16, 24 or 32 byte keys and a 16 byte IV; a wrong length is
                // noticed only when the setters throw during a later encrypt or decrypt.
                m_key = System.Convert.FromBase64String(sKey);
                m_vektor = System.Convert.FromBase64String(sVector);
            }
            catch(Exception ex)
            {
                App.HandleError(ex);
            }
        }
        ~CEncrypter()
        {
        }
    }
}
