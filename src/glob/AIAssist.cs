/*
 * Fetches accompaniment data from a remote service through one shared instance: a cached public
 * list, a tracker URL for a hash, and per-item details. Every public method sends a GET through
 * Request, which folds success and failure into one key/value pair. It then parses the JSON body
 * and treats only a "status" of 1 as success. On failure the public methods return null or an
 * empty string after logging any "error" text, but malformed JSON or malformed numbers still throw
 * to the awaiting caller. The list is cached after the first non-empty result, so later calls skip
 * the network.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace dalroren.glob
{
    public class AIAssist
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Captures the dispatcher of the thread that first calls Get; Dispatcher.CurrentDispatcher
        /// creates one for that thread if it has none.
        /// </summary>
        private AIAssist()
        {
            dispatcher_ = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Creates the single shared instance on the first call and returns that same instance
        /// afterwards.
        /// </summary>
        public static AIAssist Get()
        {
            if (_instance == null)
            {
                _instance = new AIAssist();
            }
            return _instance;
        }

        /// <summary>
        /// On success the body is the Key and the Value is empty; on failure the Key is empty and
        /// the Value holds the error message. Callers therefore test only the Key. Failures are
        /// also logged with the URL.
        /// </summary>
        private async Task<KeyValuePair<string, string>> Request(string url, Dictionary<string, string> param)
        {
            var response = await network.HttpRequester.HttpGetWithSignature(url, param);
            if (!response.Result)
            {
                Logger.Error("AI 辅助模式请求失败, url:" + url + ", err:" + response.ErrorMessage);
                return new KeyValuePair<string, string>(String.Empty, response.ErrorMessage);
            }
            return new KeyValuePair<string, string>(response.ResponseBody, String.Empty);
        }

        public async Task<List<PublistItem>> GetPublistItems()
        {
            // The cache is served only when it holds a non-empty list; an empty cached list falls
            // through and requests again.
            if (publist_items_ != null && publist_items_.Count > 0)
            {
                return publist_items_;
            }

            // Asks only for the first page with 20 entries ("p" = 1, "pn" = 20), so nothing beyond
            // that page is ever listed.
            var param = new Dictionary<string, string>();
            param.Add("p", "1");
            param.Add("pn", "20");
            // ConfigureAwait(true) resumes on the caller's synchronization context, so the cache
            // below is written there.
            var response = await Request(_publist_url, param).ConfigureAwait(true); ;
            if (string.IsNullOrWhiteSpace(response.Key))
            {
                return null;
            }

            JObject jsonObject = JObject.Parse(response.Key);
            JToken token;
            // Only a numeric "status" of 1 counts as success; a missing status goes to the error
            // branch.
            if (jsonObject.TryGetValue("status", out token) && token.ToObject<int>() == 1)
            {
                JArray items = jsonObject["data"] as JArray;
                if (items == null || items.Count <= 0)
                {
                    return null;
                }
                // A new list replaces the cache before it is filled, so entries from an older
                // response never mix in.
                publist_items_ = new List<PublistItem>();
                for (int i = 0; i < items.Count; ++i)
                {
                    PublistItem item = new PublistItem();
                    item.ID = items[i].Value<int>("id");
                    item.Hash = items[i].Value<string>("hash");
                    item.Title = items[i].Value<string>("title");
                    item.Ext = items[i].Value<string>("ext");
                    // Entries lacking a hash or title are dropped. If all are dropped, the empty
                    // list is returned and the cache check above makes the next call request
                    // again.
                    if (!String.IsNullOrWhiteSpace(item.Hash) &&  !String.IsNullOrWhiteSpace(item.Title))
                    {
                        publist_items_.Add(item);
                    }
                }
                return publist_items_;
            }
            else
            {
                var err = jsonObject.Value<string>("error");
                Logger.Error("AI 辅助模式请求公共列表失败, err:" + err);
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string for an empty hash or a failed request, but null when the service
        /// reports an error or sends no "data", so callers must handle both. Otherwise it returns
        /// data.url, which is null if that field is absent.
        /// </summary>
        public async Task<string> GetTrackerURL(string hash)
        {
            if (String.IsNullOrEmpty(hash))
            {
                return string.Empty;
            }
            var param = new Dictionary<string, string>();
            param.Add("filename", hash);
            var response = await Request(_tracker_url, param).ConfigureAwait(true); ;
            if (string.IsNullOrWhiteSpace(response.Key))
            {
                return string.Empty;
            }

            JObject jsonObject = JObject.Parse(response.Key);
            JToken token;
            if (jsonObject.TryGetValue("status", out token) && token.ToObject<int>() == 1)
            {
                JToken data = jsonObject["data"];
                if (data == null)
                {
                    return null;
                }
                return data.Value<string>("url");
            }
            else
            {
                var err = jsonObject.Value<string>("error");
                Logger.Error("AI 辅助模式获取防盗链地址失败, err:" + err);
                return null; ;
            }
        }

        /// <summary>
        /// Builds playback details for one list item; an id of 0 yields null without sending a
        /// request.
        /// </summary>
        public async Task<PublistItemDetails> GetDetails(int id)
        {
            if (id == 0)
            {
                return null;
            }

            var param = new Dictionary<string, string>();
            param.Add("id", id.ToString());
            var response = await Request(_details_url, param).ConfigureAwait(true); ;
            if (string.IsNullOrWhiteSpace(response.Key))
            {
                return null;
            }

            JObject jsonObject = JObject.Parse(response.Key);
            JToken token;
            if (jsonObject.TryGetValue("status", out token) && token.ToObject<int>() == 1)
            {
                JToken data = jsonObject["data"];
                if (data == null)
                {
                    return null;
                }
                int speed = data.Value<int>("speed");
                var time_signature_str = data.Value<string>("timesignature");
                // A non-positive speed or a missing "timesignature" rejects the whole item.
                if (speed <= 0 || String.IsNullOrEmpty(time_signature_str))
                {
                    return null;
                }
                // The time signature arrives as "numerator|denominator", e.g. "3|4" gives 3 and 4;
                // any other number of parts is rejected. int.Parse throws on non-numeric parts,
                // and nothing here catches that.
                string[] time_signature_split = time_signature_str.Split('|');
                if (time_signature_split == null || time_signature_split.Length != 2)
                {
                    return null;
                }
                int numerator = int.Parse(time_signature_split[0]);
                int denominator = int.Parse(time_signature_split[1]);
                if (numerator <= 0 || denominator <= 0)
                {
                    return null;
                }
                var details = new PublistItemDetails();
                // speed is taken as beats per minute, e.g. 120 gives a tempo of 120 BPM.
                details.Tempo = Melanchall.DryWetMidi.Interaction.Tempo.FromBeatsPerMinute(speed);
                details.Root = data.Value<int>("root");
                details.Denominator = data.Value<int>("note");
                details.MP3Hash = data.Value<string>("hash");
                details.WAVHash = data.Value<string>("wavhash");
                long start_time = data.Value<long>("starttime");
                // starttime is in milliseconds, e.g. 1500 becomes 1.5 seconds.
                details.StartTime = TimeSpan.FromMilliseconds(start_time);
                details.TimeSignature = new Melanchall.DryWetMidi.Interaction.TimeSignature(numerator, denominator);
                details.No1KeyName = data.Value<string>("tone");
                // Sections and Tonics are always non-null lists, left empty when the arrays are
                // missing; each element is converted with ToObject<string>.
                details.Sections = new List<string>();
                JArray sections = data["sections"] as JArray;
                if (sections != null && sections.Count > 0)
                {
                    for (int i = 0; i < sections.Count; ++i)
                    {
                        details.Sections.Add(sections[i].ToObject<string>());
                    }
                }
                details.Tonics = new List<string>();
                JArray tonics = data["tonics"] as JArray;
                if (tonics != null && tonics.Count > 0)
                {
                    for (int i = 0; i < tonics.Count; ++i)
                    {
                        details.Tonics.Add(tonics[i].ToObject<string>());
                    }
                }

                return details;
            }
            else
            {
                var err = jsonObject.Value<string>("error");
                Logger.Error("AI 辅助模式获取伴奏详情失败, err:" + err);
                return null; ;
            }
        }

        private static AIAssist _instance = null;
        private Dispatcher dispatcher_;
        /// <summary>
        /// Cache for GetPublistItems; it stays null until the first successful response with a
        /// non-empty "data" array.
        /// </summary>
        private List<PublistItem> publist_items_;
        /// <summary>
        /// The three service endpoints, each called through Request.
        /// </summary>
        private static readonly string _publist_url = "https://assist.example/v1/accompaniment/publist";
        private static readonly string _tracker_url = "https://assist.example/v1/common/get_tracker_url";
        private static readonly string _details_url = "https://assist.example/v1/accompaniment/details";
    }   
}
