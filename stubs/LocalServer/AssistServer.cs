// Stand-in for the accompaniment service of the AI assist mode (assist.example: publist,
// get_tracker_url, details) and the file download that get_tracker_url names. It serves the
// accompaniments it holds (AddAccompaniment, or the folder given to Program): the list names each by
// id, title and the MD5 hash of its file, and details answer the details held with it (speed,
// timesignature "4|4", root, note, starttime, tone, sections of note values "4,8,8,0", tonics of
// chords "1|1,3,5 5|5,7,2+") with that hash. Errors come as status 0 with a message in "error".
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace LocalServer
{
    public sealed class Accompaniment
    {
        public int ID;
        public string Title;
        public string Ext;
        public string Hash;
        public byte[] Data;
        public JObject Details;
    }

    public sealed partial class StandInServer
    {
        public List<Accompaniment> Accompaniments { get; } = new List<Accompaniment>();

        public Accompaniment AddAccompaniment(string title, string ext, byte[] data, JObject details)
        {
            lock (lock_)
            {
                var item = new Accompaniment { ID = Accompaniments.Count + 1, Title = title, Ext = ext, Hash = Md5(data), Data = data, Details = details };
                Accompaniments.Add(item);
                return item;
            }
        }

        private void AddAssistRoutes()
        {
            const string assist = "assist.example";
            Route(assist, "/v1/accompaniment/publist", r =>
            {
                int page = int.TryParse(r.Query["p"], out int p) && p > 0 ? p : 1;
                int size = int.TryParse(r.Query["pn"], out int pn) && pn > 0 ? pn : 20;
                return Ok(new JArray(Accompaniments.Skip((page - 1) * size).Take(size).Select(a => new JObject
                {
                    { "id", a.ID }, { "hash", a.Hash }, { "title", a.Title }, { "ext", a.Ext }
                })));
            });
            Route(assist, "/v1/common/get_tracker_url", r =>
            {
                var item = Accompaniments.FirstOrDefault(a => a.Hash == r.Query["filename"]);
                if (item == null)
                {
                    return AssistError("no such file");
                }
                return Ok(new JObject { { "url", "https://" + assist + "/v1/file/" + item.Hash + "." + item.Ext } });
            });
            Route(assist, "/v1/accompaniment/details", r =>
            {
                var item = Accompaniments.FirstOrDefault(a => a.ID.ToString() == r.Query["id"]);
                if (item == null)
                {
                    return AssistError("no such accompaniment");
                }
                return Ok(new JObject(item.Details) { ["hash"] = item.Hash, ["wavhash"] = item.Hash });
            });
            RouteFiles(assist, "/v1/file/", AssistFile);
        }

        // The download that get_tracker_url names: /v1/file/<hash>.<ext> on the same host.
        private Reply AssistFile(Received r)
        {
            var item = Accompaniments.FirstOrDefault(a => r.Path == "/v1/file/" + a.Hash + "." + a.Ext);
            return item == null ? Reply.NotFound() : Reply.Bytes(item.Data, "application/octet-stream");
        }

        private static Reply AssistError(string message)
        {
            return Reply.Json(new JObject { { "status", 0 }, { "error", message } });
        }
    }
}
