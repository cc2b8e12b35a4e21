/*
 * Static helpers for RSA, AES, DES and MD5, plus a phone-number mask. RSA encryption parses a
 * base64 public key with BouncyCastle. It then either converts the key to XML for the .NET
 * provider or runs the raw BouncyCastle engine. For AES and DES, encryption writes the text
 * through a StreamWriter into a CryptoStream, and decryption reads it back through a StreamReader,
 * so the bytes encrypted are the writer's UTF-8 encoding of the string. The RSA methods log
 * failures and return null or an empty string; the symmetric methods let exceptions through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using NLog;

namespace dalroren.Base
{
    class Encryptor
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Numbering starts at 1, so the following members take 2 through 5.
        /// </summary>
        public enum RSA_PADDING
        {
            RSA_PKCS1_PADDING = 1,
            RSA_SSLV23_PADDING,
            RSA_NO_PADDING,
            RSA_PKCS1_OAEP_PADDING,
            RSA_X931_PADDING
        };

        /// <summary>
        /// Converts the key's modulus and exponent to unsigned big-endian bytes and base64s each
        /// one. The resulting XML goes to RSACryptoServiceProvider, which encrypts the UTF-8 bytes
        /// of plain with the requested padding. A bad key, text too long for one block, or any
        /// other failure is logged and returns null.
        /// </summary>
        public static byte[] RSAEncrypt(string plain, string public_key, RSAEncryptionPadding padding)
        {
            try
            {
                RsaKeyParameters parameters = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(public_key));
                string publicKeyXml = string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
                        Convert.ToBase64String(parameters.Modulus.ToByteArrayUnsigned()),
                        Convert.ToBase64String(parameters.Exponent.ToByteArrayUnsigned()));
                // The 1024 size only seeds the provider; FromXmlString replaces its key with the
                // imported public key.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
                rsa.FromXmlString(publicKeyXml);
                byte[] plainText = System.Text.Encoding.UTF8.GetBytes(plain);
                return rsa.Encrypt(plainText, padding);

            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// Copies the ASCII bytes of plain into the front of a zeroed 128-byte block: "abc" becomes
        /// 61 62 63 followed by 125 zero bytes. It raw-RSA encrypts that block with no padding and
        /// returns lowercase hex without separators, such as "0aff...". Input over 128 bytes makes
        /// CopyTo throw, which is logged and returns an empty string; any key or engine failure
        /// does the same.
        /// </summary>
        public static string RSAEncryptWithNoPadding(string plain, string public_key)
        {
            try
            {
                byte[] data = System.Text.Encoding.ASCII.GetBytes(plain);
                byte[] dataCopy = new byte[128];
                int datalen = data.Length;
                data.CopyTo(dataCopy, 0);
                RsaEngine rsa = new RsaEngine();
                RsaKeyParameters parameters = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(public_key));
                rsa.Init(true, parameters);
                byte[] cipherBytes = rsa.ProcessBlock(dataCopy, 0, dataCopy.Length);
                return BitConverter.ToString(cipherBytes).Replace("-", "").ToLower();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return "";
        }

        /// <summary>
        /// Key and IV are the ASCII bytes of the strings, so their lengths must suit AES (16, 24 or
        /// 32 key bytes, 16 IV bytes), or the setters throw. The default CBC mode with PKCS7
        /// padding applies. Empty text, key or IV throws ArgumentNullException before any work is
        /// done.
        /// </summary>
        public static byte[] AESEncrypt(string plain_text, string key, string iv)
        {
            byte[] Key = System.Text.Encoding.ASCII.GetBytes(key);
            byte[] IV = System.Text.Encoding.ASCII.GetBytes(iv);
            if (plain_text == null || plain_text.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");
            byte[] cipher;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                            sw.Write(plain_text);
                        // Read only after the writer's using block has disposed the writer and the
                        // CryptoStream, which writes the final padded block; reading earlier would
                        // miss it.
                        cipher = ms.ToArray();
                    }
                }
            }
            return cipher;
        }

        /// <summary>
        /// Needs the same key and IV strings as AESEncrypt. A wrong key usually surfaces as a
        /// CryptographicException from the padding check, and this method does not catch it.
        /// </summary>
        public static string AESDecrypt(byte[] cipher, string key, string iv)
        {
            byte[] Key = System.Text.Encoding.ASCII.GetBytes(key);
            byte[] IV = System.Text.Encoding.ASCII.GetBytes(iv);
            if (cipher == null || cipher.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length == 0)
                throw new ArgumentNullException("IV");
            string plainText = null;
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream(cipher))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                            plainText = sr.ReadToEnd();
                    }
                }
            }
            return plainText;
        }

        /// <summary>
        /// Same flow as AESEncrypt but with DES, which takes an 8-byte key and an 8-byte IV given
        /// directly as bytes.
        /// </summary>
        public static byte[] DESEncrypt(string plain_text, byte[] key, byte[] iv)
        {
            if (plain_text == null || plain_text.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (key == null || key.Length == 0)
                throw new ArgumentNullException("Key");
            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException("IV");
            byte[] cipher;

            using (DES des = DES.Create())
            {
                des.Key = key;
                des.IV = iv;
                ICryptoTransform encryptor = des.CreateEncryptor(des.Key, des.IV);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                            sw.Write(plain_text);
                        cipher = ms.ToArray();
                    }
                }
            }
            return cipher;
        }

        /// <summary>
        /// Reverses DESEncrypt; the cipher must be whole 8-byte blocks or decryption throws.
        /// </summary>
        public static string DESDecrypt(byte[] cipher, byte[] key, byte[] iv)
        {
            if (cipher == null || cipher.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (key == null || key.Length == 0)
                throw new ArgumentNullException("Key");
            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException("IV");
            string plainText = null;
            using (DES des = DES.Create())
            {
                des.Key = key;
                des.IV = iv;
                ICryptoTransform decryptor = des.CreateDecryptor(des.Key, des.IV);
                using (MemoryStream ms = new MemoryStream(cipher))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                            plainText = sr.ReadToEnd();
                    }
                }
            }
            return plainText;
        }

        /// <summary>
        /// Passes the ASCII bytes of the cipher string straight to DESDecrypt with fixed 8-byte key
        /// and IV arrays, so the string's characters are taken as raw cipher bytes.
        /// </summary>
        public static string xDecryptCBC2(string cipher)
        {
            byte[] key = new byte[8] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
            byte[] iv = new byte[8] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
            return DESDecrypt(System.Text.Encoding.ASCII.GetBytes(cipher), key, iv);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of str; a null str throws from GetBytes.
        /// </summary>
        public static string MD5String(string str)
        {
            return MD5String(System.Text.Encoding.UTF8.GetBytes(str));
        }

        // MD5加密函数,不足两位补0
        public static string MD5String(byte[] data)
        {
            // Each byte becomes two lowercase hex digits: 0x0a gives "a", padded to "0a". The
            // result is 32 characters.
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(data);
            string md5_str = string.Empty;
            for (int i = 0; i < result.Length; i++)
            {
                md5_str += result[i].ToString("x").PadLeft(2, '0');
            }
            return md5_str;
        }

        // 电话号码加密
        public static string EncodePhoneNumber(string PhoneNumber)
        {
            // Masks characters 4 through 7 once the number is longer than 7 characters, so
            // "12345678901" becomes "123****8901". Strings of 7 or fewer characters come back
            // unchanged; a null input throws.
            string shortPhone = PhoneNumber;
            if (PhoneNumber.Length > 7)
            {
                shortPhone = PhoneNumber.Substring(0, 3) + "****" + PhoneNumber.Substring(7);
            }

            return shortPhone;
        }
    }
}
