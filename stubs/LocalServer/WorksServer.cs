// Stand-in for the content service (content.example: create) and the works service
// (works.example: my_list, publish_content). It keeps what it receives: each created content
// belongs to the user named in it and waits unsubmitted until it is published, then it is under
// review; my_list lists a user's works ten to a page. Errors come as status 0 with "errcode".
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalServer
{
    public sealed class Work
    {
        public long ContentID;
        public ulong UserID;
        public string Title;
        public long Created;
        public long Released;
        public int ReviewStatus;
    }

    public sealed partial class StandInServer
    {
        public const int WorksTokenInvalid = 40002;
        public const int WorksNoSuchContent = 60001;
        private const int works_page_size_ = 10;

        public List<Work> Works { get; } = new List<Work>();

        private void AddWorksRoutes()
        {
            Route("content.example", "/v1/content/create", r =>
            {
                var info = BodyJson(r);
                var account = Find(info.Value<string>("userid"), info.Value<string>("token"));
                if (account == null)
                {
                    return WorksError(WorksTokenInvalid, "token invalid");
                }
                var work = new Work { ContentID = Works.Count + 1, UserID = account.UserID, Title = info.Value<string>("title"), Created = Now() };
                Works.Add(work);
                return Ok(new JObject { { "content_id", work.ContentID }, { "title", work.Title }, { "filename", info.Value<string>("filename") } });
            });
            Route("works.example", "/v1/opus/publish_content", r =>
            {
                var account = Find(r.Query["userid"], r.Query["token"]);
                if (account == null)
                {
                    return WorksError(WorksTokenInvalid, "token invalid");
                }
                long content_id = BodyJson(r)["data"]?.Value<long>("content_id") ?? 0;
                var work = Works.FirstOrDefault(w => w.ContentID == content_id && w.UserID == account.UserID);
                if (work == null)
                {
                    return WorksError(WorksNoSuchContent, "no such content");
                }
                work.Released = Now();
                work.ReviewStatus = 1;
                return Ok(new JObject());
            });
            Route("works.example", "/v1/opus/my_list", r =>
            {
                var account = Find(r.Query["userid"], r.Query["token"]);
                if (account == null)
                {
                    return WorksError(WorksTokenInvalid, "token invalid");
                }
                int page = Math.Max(1, int.Parse(r.Query["page"] ?? "1"));
                var mine = Works.Where(w => w.UserID == account.UserID).ToList();
                var list = new JArray(mine.Skip((page - 1) * works_page_size_).Take(works_page_size_).Select(w => new JObject
                {
                    { "title", w.Title }, { "created_at", Time(w.Created) }, { "released_at", w.Released == 0 ? "" : Time(w.Released) },
                    { "review_status", w.ReviewStatus }
                }));
                return Ok(new JObject { { "total", mine.Count }, { "is_next", page * works_page_size_ < mine.Count ? 1 : 0 }, { "list", list } });
            });
        }

        private static string Time(long seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static Reply WorksError(int code, string message)
        {
            return Reply.Json(new JObject { { "status", 0 }, { "errcode", code }, { "error", message } });
        }
    }
}
