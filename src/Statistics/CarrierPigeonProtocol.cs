/*
 * Talks to the statistics server in two steps. RequestKey sends the machine ID and a per-instance
 * random string, RSA-encrypted with the app's public key. From the AES-encrypted answer it keeps a
 * cookie and derives dynamic_password_ as an MD5 hash. PostData then packs mails into
 * tab-separated text, AES-encrypts it with that password, and posts it to a URL whose sign
 * parameter is an MD5 hash over the sorted arguments, the app key and the body. It reports the
 * server's status and error code through a callback, so it depends on a prior successful
 * RequestKey for cookie_ and dynamic_password_.
 */
using dalroren.Base;
using dalroren.network;

using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace dalroren.Statistics
{
    class CarrierPigeonProtocol
    {
        const string KEY_GEN_URL = "https://collect.stats.example/v2/gen";
        const string POST_DATA_URL = "https://collect.stats.example/v2/post";

        /// <summary>
        /// Set only by a successful RequestKey, and used as the AES key in EncryptMails.
        /// </summary>
        string dynamic_password_;
        /// <summary>
        /// Reset to empty at the start of each parsed key reply, so a reply without a cookie leaves
        /// it empty.
        /// </summary>
        string cookie_;

        string client_version_ = ClientIdentify.GetAppVersion().ToString();
        string os_version_ = HardwareIdentify.GetOsVersion();
        string debugging_ = "0";

        string public_key_ = ClientIdentify.GetPublicKey();
        string machine_id_ = HardwareIdentify.GetMachineID();
        /// <summary>
        /// Fixed for this instance. It is part of the RSA payload and is also used to decrypt the
        /// key reply and to derive the password.
        /// </summary>
        string random_string_;

        int appid_;
        string app_key_;
        /// <summary>
        /// uuid_ and guid_ both hold the machine ID.
        /// </summary>
        string uuid_;
        string guid_;

        string protocolVersion_ = "100";//统计协议版本号

        /// <summary>
        /// Values of the errcode field in server replies, which CarrierPigeon.SendMailCallback
        /// switches on.
        /// </summary>
        public enum CarrierError
        {
            CE_OK = 0,
            CE_INVALID_TIMESTAMP = 1201, /**<时间戳无效*/
            CE_INVALID_COOKIE = 1202, /**<秘钥信息过期*/
            CE_FREQUENT_POST = 1203, /**<客户端请求次数过于频繁*/
            CE_SERVER_ERROR = 1299, /**<服务器内部处理错误*/
            CE_EMPTY_DATA = 1301, /**<上报数据为空*/
            CE_SIGN_ERROR = 1302, /**<校验失败*/
            CE_INVALID_CODE = 1303, /**<上报数据类型非法（无效的事件类型）*/
            CE_INLALID_UUID = 1304, /**<传入的uuid为空或不符合规则*/
            CE_UNMATCH_UUID = 1305, /**< 两个uuid校验不通过*/
            CE_DECRYPT_FAILED = 1306, /**<数据解密失败*/
            CE_ANALYSE_FAILED = 1307, /**<日志解析失败*/
            CE_DUPLICATE_TIMESTAMP = 1310, /**<重复ts时间戳*/
            CE_DUPLICATE_SIGN = 1311, /**<重复签名*/
        }
        public CarrierPigeonProtocol()
        {
            public_key_ = ClientIdentify.GetPublicKey();
            machine_id_ = HardwareIdentify.GetMachineID();
            appid_ = ClientIdentify.GetAppID();
            app_key_ = ClientIdentify.GetAppKey();
            uuid_ = machine_id_;
            guid_ = machine_id_;

            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            byte[] rb = new byte[16];
            rng.GetBytes(rb);
            // BitConverter writes dash-separated hex pairs; removing the dashes turns the 16 bytes
            // into 32 hexadecimal characters.
            random_string_ = BitConverter.ToString(rb).Replace("-", string.Empty);
        }

        public void OnUserChanged(int uid, int vip_type, bool is_vip, int m_type, uint mp_left_second, int login_time)
        {
        }

        /// <summary>
        /// When the HTTP call fails, the callback reports result false with error code 0. Otherwise
        /// result is true only when the reply's status is 1.
        /// </summary>
        public async Task PostData(long timestamp, long pre_timestamp, List<Mail> mails, int length_before_compress, bool retry, PostDataCallback callback)
        {

            SortedDictionary<string, string> args = new SortedDictionary<string, string>();
            args["appid"] = appid_.ToString();
            string client_time = timestamp.ToString();
            args["_t"] = client_time;

            args["cookie"] = cookie_;
            // CarrierPigeon.Send passes 0 here, so length is left out of its requests.
            if (0 < length_before_compress)
            {
                args["length"] = length_before_compress.ToString();
            }
            // Only retries carry a positive earlier timestamp, which is sent as t2.
            if (0 < pre_timestamp)
            {
                args["t2"] = pre_timestamp.ToString();
            }

            string pack = PackMails(mails);

            byte[] encrypt_data = EncryptMails(pack);
            // The URL is built after encryption because the signature covers the encrypted body.
            string url = GenerateURL2(POST_DATA_URL, args, app_key_, encrypt_data);

            int bussiness_error = 0;

            HttpResponse ret = await HttpRequester.RawHttpPost(url, null, null, encrypt_data);

            if (!ret.Result)
            {
                callback(false, 0, bussiness_error, timestamp, mails, retry);
                return;
            }

            // Missing status or errcode fields count as 0, so a reply without status counts as a
            // failure.
            JObject doc = JObject.Parse(ret.ResponseBody);
            int status = 0;
            JToken val;
            if (doc.TryGetValue("status", out val))
            {
                status = val.ToObject<int>();
            }

            bussiness_error = 0;
            if (doc.TryGetValue("errcode", out val))
            {
                bussiness_error = val.ToObject<int>();
            }
            callback(1 == status, status, bussiness_error, timestamp, mails, retry);
        }


        string PackMails(List<Mail> mails)
        {
            // Layout: one header line, then each mail's own packed text appended as is.
            string plain_text = GeneratePackageHead(mails.Count);
            foreach (Mail mail in mails)
            {
                plain_text += mail.Pack();
            }
            return plain_text;
        }

        string GeneratePackageHead(int mails_size)
        {
            string ret = "";
            // Ten tab-separated fields ending in CRLF: protocol version, mail count, uuid, debug
            // flag, app ID, client version, channel ID, OS version, guid and machine ID.
            ret += protocolVersion_ + "\t";
            ret += mails_size.ToString() + "\t";

            ret += uuid_ + "\t";
            ret += debugging_ + "\t";
            ret += appid_.ToString() + "\t";
            ret += client_version_ + "\t";
            ret += ClientIdentify.GetChannelID().ToString() + "\t";
            ret += os_version_ + "\t";

            ret += guid_ + "\t";
            ret += machine_id_ + "\r\n";
            return ret;
        }

        byte[] EncryptMails(string plain_text)
        {
            // The first 16 characters of the uuid go to AESEncrypt along with the dynamic
            // password. Substring throws if the machine ID is shorter than 16 characters.
            string dp_substr = uuid_.Substring(0, 16);
            return Encryptor.AESEncrypt(plain_text, dynamic_password_, dp_substr);
        }

        public async Task<bool> RequestKey()
        {
            SortedDictionary<string, string> args = new SortedDictionary<string, string>();
            args["appid"] = ClientIdentify.GetAppID().ToString();
            string client_time = Time.GetClientTime().ToString();
            args["_t"] = client_time;

            // The encrypted payload is the machine ID and the random string joined by a tab. A
            // null result from the encryptor fails the request.
            byte[] encrypt_data_bytes = Encryptor.RSAEncrypt(machine_id_ + "\t" + random_string_, public_key_, RSAEncryptionPadding.Pkcs1);

            if (encrypt_data_bytes == null)
            {
                return false;
            }

            string encrypt_data = Convert.ToBase64String(encrypt_data_bytes);
            args["s"] = encrypt_data;
            
            HttpResponse ret = await HttpRequester.HttpGet(GenerateURL(KEY_GEN_URL, args, app_key_, ""), null);

            if (!ret.Result)
            {
                return false;
            }

            JObject doc = JObject.Parse(ret.ResponseBody);
            int status = 0;
            int errcode = 0;
            string data = "";
            JToken val;
            if (doc.TryGetValue("status", out val))
            {
                status = val.ToObject<int>();
            }
            if (doc.TryGetValue("errcode", out val))
            {
                errcode = val.ToObject<int>();
            }
            if (doc.TryGetValue("data", out val))
            {
                data = val.ToObject<string>();
            }
            // Fails when status is 0 or errcode is nonzero.
            if (0 == status || 0 != errcode)
            {
                return false;
            }
            // The data field is Base64. It is decrypted with the random string and the first 16
            // characters of the machine ID, then parsed as JSON.
            JObject d = JObject.Parse(Encryptor.AESDecrypt(Convert.FromBase64String(data), random_string_, machine_id_.Substring(0, 16)));

            long clienttime = 0;
            if (d.TryGetValue("clienttime", out val))
            {
                clienttime = val.ToObject<long>();
            }
            long servertime = 0;
            if (d.TryGetValue("servertime", out val))
            {
                servertime = val.ToObject<long>();
            }
            string serverstr = "";
            if (d.TryGetValue("serverstr", out val))
            {
                serverstr = val.ToObject<string>();
            }
            cookie_ = "";
            if (d.TryGetValue("cookie", out val))
            {
                cookie_ = val.ToObject<string>();
            }
            // All four values must be present and non-empty. Otherwise the key is refused and
            // dynamic_password_ keeps its previous value.
            if (0 == clienttime || 0 == servertime || 0 == serverstr.Length || 0 == cookie_.Length)
            {
                return false;
            }
            // The password is the MD5 text of the machine ID, client time, random string and
            // serverstr, concatenated in that order. servertime is checked above but not used
            // here.
            dynamic_password_ = Encryptor.MD5String(machine_id_ + clienttime.ToString() + random_string_ + serverstr);
            return true;
        }

        /// <summary>
        /// Adds each sorted pair to the URL as key=value with the value percent-escaped. It signs
        /// the unescaped keys and values concatenated, followed by the app key and buffer. For one
        /// pair appid=5, the URL gets ?appid=5 and a sign value that is the MD5 of appid5 followed
        /// by the app key and buffer.
        /// </summary>
        string GenerateURL(string url, SortedDictionary<string, string> keys, string app_key, string buffer)
        {
            string plain_text = "";
            bool first = true;

            foreach (KeyValuePair<string, string> kvp in keys)
            {
                if (first)
                {
                    url += "?";
                    first = false;
                }
                else
                {
                    url += "&";
                }

                url = url + kvp.Key + "=" + Uri.EscapeDataString(kvp.Value);
                plain_text = plain_text + kvp.Key + kvp.Value;
            }

            plain_text += app_key;
            plain_text += buffer;

            url = url + "&sign=" + Encryptor.MD5String(plain_text);
            return url;
        }

        /// <summary>
        /// Builds the same query and signed text as GenerateURL, except that the body is appended
        /// as raw bytes after the UTF-8 text before hashing.
        /// </summary>
        string GenerateURL2(string url, SortedDictionary<string, string> keys, string app_key, byte[] buffer)
        {
            string plain_text = "";
            bool first = true;

            foreach (KeyValuePair<string, string> kvp in keys)
            {
                if (first)
                {
                    url += "?";
                    first = false;
                }
                else
                {
                    url += "&";
                }

                url = url + kvp.Key + "=" + Uri.EscapeDataString(kvp.Value);
                plain_text = plain_text + kvp.Key + kvp.Value;
            }

            plain_text += app_key;

            byte[] bb = Encoding.UTF8.GetBytes(plain_text);

            byte[] bytes = new byte[bb.Length + buffer.Length];

            bb.CopyTo(bytes, 0);
            buffer.CopyTo(bytes, bb.Length);

            string md5 = Encryptor.MD5String(bytes);

            url = url + "&sign=" + md5;
            return url;
        }

        /// <summary>
        /// status and error_code are the reply's raw status and errcode values. timestamp, mails
        /// and retry are passed back unchanged, so the caller can match the reply to its batch.
        /// </summary>
        public delegate void PostDataCallback(bool result, int status, int error_code, long timestamp, List<Mail> mails, bool retry);
    }
}
