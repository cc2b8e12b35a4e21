/*
 * Builds encrypted client strings and a time-based value. Each encrypting method derives an AES
 * key and IV from a caller-supplied seed, encrypts a composed plaintext with Encryptor.AESEncrypt,
 * and returns the cipher bytes as lowercase hex without separators.
 */
using dalroren.Base;
using System;
using System.Net.NetworkInformation;

namespace dalroren.User
{
    public class SToken
    {
        /// <summary>
        /// AESKEY Generator
        /// </summary>
        private static string GetKey(string key)
        {
            return Encryptor.MD5String(key);
        }

        /// <summary>
        /// AESIV Generator
        /// </summary>
        private static string GetIV(string key)
        {
            // The IV is characters 16 to 31 of the same digest string that GetKey returns, so both
            // the key and the IV depend only on the seed.
            return Encryptor.MD5String(key).Substring(16, 16);
        }

        public static string GetClientMachineFeature(string t2, string uuid, string mid)
        {
            string id_feature = Encryptor.MD5String(uuid) + '|' + Encryptor.MD5String(mid);
            HardwareIdentify hardware_info = new HardwareIdentify();

            // The plaintext is md5(uuid)|md5(mid)|MAC|CPU id|client time in milliseconds, so the
            // result changes with the time.
            string client_machine_feature = id_feature + '|' + hardware_info.GetMacAddress() + '|' + hardware_info.GetCPUID() + '|' + Time.GetClientTimeMS().ToString();

            string genes = GetKey(t2);
            string ivs = GetIV(t2);

            // BitConverter.ToString gives pairs such as AB-CD; removing the dashes and lowering
            // the case gives abcd.
            return BitConverter.ToString(Encryptor.AESEncrypt(client_machine_feature, genes, ivs)).Replace("-", string.Empty).ToLower();
        }

        public static string EncryptServerToken(string t1, string token)
        {
            string genes = GetKey(t1);
            string ivs = GetIV(t1);
            string TOKEN = token + '|' + Time.GetClientTimeMS().ToString();
            return BitConverter.ToString(Encryptor.AESEncrypt(TOKEN, genes, ivs)).Replace("-", string.Empty).ToLower();
        }

        public static string EncryptUserTokenP(string t0, string p)
        {
            string genes = GetKey(t0);
            string ivs = GetIV(t0);

            return BitConverter.ToString(Encryptor.AESEncrypt(p, genes, ivs)).Replace("-", string.Empty).ToLower();
        }

        /// <summary>
        /// Keeps the current time to whole seconds and puts a string hash from 0 to 676 in the
        /// millisecond digits. For example, "ab" hashes to 97, then (31*97+98)%677 = 397, so
        /// 1700000123456 ms becomes 1700000123397. A null or empty string adds 0.
        /// </summary>
        public static string GenerateCurrentTimeHashed(string machine_feature)
        {
            {
                long client_time = Time.GetClientTimeMS();
                string str = machine_feature;
                long hashed_value = 0L;
                if (str != null && str.Length > 0)
                {
                    // 遍历字符串
                    for (int i = 0; i < str.Length; ++i)
                        hashed_value = (31 * hashed_value + str[i]) % 677;
                }

                client_time /= 1000;

                client_time = client_time * 1000 + hashed_value;
                return client_time.ToString();
            }
        }
    }
}
