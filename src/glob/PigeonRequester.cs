/*
 * Asks an update service for a newer package and turns a positive answer into an UpdateInfo.
 * Search builds a query from the package id, current package version, client version and platform
 * id, then sends a GET. The JSON response must pass a chain of checks: code 0, a data object with
 * isUpdate true, and an info object with version, url, hash, isFull and encryptHash. A failed
 * check, a version not newer than the running client, or any exception yields null, so null means
 * both "no update" and "error". The instance is created lazily and shared.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using dalroren.network;
using dalroren.Base;

namespace dalroren.glob
{
    class PigeonRequester
    {
        static readonly string url_ = "http://update.example/api/package/v1/query";
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static PigeonRequester pigeon_ = null;

        public static PigeonRequester GetInstance()
        {
            if (pigeon_ == null)
            {
                pigeon_ = new PigeonRequester();
            }
            return pigeon_;
        }

        private PigeonRequester()
        {
        
        }

        public async Task<UpdateInfo> Search(int pid, string current_package_version)
        {
            // getFull and encrypt are always sent as 1.
            Dictionary<string, string> query_resources = new Dictionary<string, string> {
                { "pId", pid.ToString() },
                { "packageVer", current_package_version },
                { "appVer", ClientIdentify.GetClientVersionString() },
                { "platform", ClientIdentify.GetAppID().ToString() },
                { "getFull", "1" },
                { "encrypt", "1" } };
            // Each pair becomes "key=value" and the pairs are joined with '&', e.g.
            // "...query?pId=5&packageVer=1.0&...".
            var query = from q in query_resources 
                        select string.Format("{0}={1}", q.Key, q.Value);
            var search_url = url_ + "?";
            search_url += string.Join("&", query);

            try
            {
                HttpResponse response = await HttpRequester.HttpGet(search_url, null);
                if (!response.Result)
                {
                    return null;
                }
                string response_string = response.ResponseBody;
                JObject search_res_jobject = JObject.Parse(response_string);
                JToken token;
                // A missing or non-zero code is logged with the service's msg and treated as no
                // update.
                if (!search_res_jobject.TryGetValue("code", out token) || token.ToObject<int>() != 0)
                {
                    search_res_jobject.TryGetValue("msg", out token);
                    Logger.Info("failed on request http://update.example/api/package/v1/query " + token.ToObject<string>());
                    return null;
                }

                if (!search_res_jobject.ContainsKey("data"))
                {
                    return null;
                }

                JObject search_data_jobject = null;
                if (!search_res_jobject.TryGetValue("data", out token))
                {
                    return null;
                }
                search_data_jobject = token.ToObject<JObject>();
                if (search_data_jobject == null)
                {
                    return null;
                }
                // isUpdate must be present and true; false means the service has nothing newer.
                if (!search_data_jobject.TryGetValue("isUpdate", out token))
                {
                    return null;
                }
                if (!token.ToObject<Boolean>())
                {
                    return null;
                }

                if (!search_data_jobject.TryGetValue("info", out token))
                {
                    return null;
                }
                JObject search_info_jobject = token.ToObject<JObject>();
                if (search_info_jobject == null)
                {
                    return null;
                }

                UpdateInfo update_info = new UpdateInfo();

                // Every info field is required; a missing one is logged by name and returns null.
                if (!search_info_jobject.TryGetValue("version", out token))
                {
                    Logger.Error("lack of section 'version'");
                    return null;
                }

                update_info.Version = token.ToObject<string>();

                if (!search_info_jobject.TryGetValue("url", out token))
                {
                    Logger.Error("lack of section 'url'");
                    return null;
                }
                update_info.Url = token.ToObject<string>();

                if (!search_info_jobject.TryGetValue("hash", out token))
                {
                    Logger.Error("lack of section 'hash'");
                    return null;
                }
                // Both hashes are stored lower-cased, whatever letter case the service sends.
                update_info.Hash = token.ToObject<string>().ToLower();

                if (!search_info_jobject.TryGetValue("isFull", out token))
                {
                    Logger.Error("lack of section 'isFull'");
                    return null;
                }
                update_info.IsFull = token.ToObject<Boolean>();

                if (!search_info_jobject.TryGetValue("encryptHash", out token))
                {
                    Logger.Error("lack of section 'encryptHash'");
                    return null;
                }
                update_info.EncryptHash = token.ToObject<string>().ToLower();

                // The online version is compared with the running client's version, e.g. a client
                // at 2.1.0 rejects 2.1.0 or 2.0.5 and accepts 2.2.0. new Version throws on a
                // malformed string, and the catch below turns that into null.
                if (ClientIdentify.GetClientVersion().CompareTo(new Version(update_info.Version)) >= 0)
                {
                    Logger.Error("current version " + current_package_version + " is newer than online version " + update_info.Version + ".");
                    return null;
                }

                if (update_info.EncryptHash.Length == 0)
                {
                    Logger.Error("encryptHash is empty");
                    return null;
                }

                // The local file name combines encryptHash and version, e.g.
                // "dalroren_installer_ab12_2.2.0.bin"; UpgradeService saves the download under
                // this name.
                update_info.Name = "dalroren_installer_" + update_info.EncryptHash + "_" + update_info.Version + ".bin";

                return update_info;
            }
            catch(Exception e)
            {
                Logger.Error(e, "http://update.example/api/package/v1/query catch exception!!");
            }
            

            return null;
        }
    }


    /// <summary>
    /// The result of a successful Search; Search fills every field except Path.
    /// </summary>
    public class UpdateInfo
    {
        public string Name;
        public string Version;
        public string Url;
        public string Hash;
        public string EncryptHash;
        public string Path;
        public Boolean IsFull = false; 
    }
}
