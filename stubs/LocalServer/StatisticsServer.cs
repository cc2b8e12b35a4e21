// Stand-in for the statistics service (collect.stats.example: gen, post). The key exchange needs
// the real server's private key, so it refuses as that server does on a request it can't decrypt
// (status 0, errcode 1306); posts made without a key are refused as carrying no valid cookie
// (errcode 1202), so the client keeps its mails and asks for a key again.
using Newtonsoft.Json.Linq;

namespace LocalServer
{
    public sealed partial class StandInServer
    {
        public const int StatisticsDecryptFailed = 1306;
        public const int StatisticsInvalidCookie = 1202;

        private void AddStatisticsRoutes()
        {
            Route("collect.stats.example", "/v2/gen", r =>
                Reply.Json(new JObject { { "status", 0 }, { "errcode", StatisticsDecryptFailed }, { "data", "" } }));
            Route("collect.stats.example", "/v2/post", r =>
                Reply.Json(new JObject { { "status", 0 }, { "errcode", StatisticsInvalidCookie } }));
        }
    }
}
