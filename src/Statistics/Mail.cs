/*
 * One statistics event as CarrierPigeon sends it. Pack writes it as one line of tab-separated
 * fields ending in CRLF, after the package head that CarrierPigeonProtocol writes: event number,
 * client time, user ID, VIP type, the action (b), what it acted on (ft), where (fo), then the extra
 * key=value pairs. Tabs and line breaks inside values become spaces so the line stays whole.
 */
using dalroren.Base;
using System.Collections.Generic;
using System.Linq;

namespace dalroren.Statistics
{
    public class Mail
    {
        private readonly StatisticsID id_;
        private readonly string b_;
        private readonly string ft_;
        private readonly string fo_;
        private readonly Dictionary<string, string> extra_;
        private ulong user_id_;
        private int vip_type_;

        public Mail(StatisticsID id, string b, string ft, string fo, Dictionary<string, string> extra)
        {
            id_ = id;
            b_ = b;
            ft_ = ft;
            fo_ = fo;
            extra_ = extra == null ? new Dictionary<string, string>() : new Dictionary<string, string>(extra);
            Time = Base.Time.GetClientTime();
        }

        /// <summary>
        /// Client time in seconds when the event was posted.
        /// </summary>
        public long Time { get; }

        public StatisticsID GetStatisticsID()
        {
            return id_;
        }

        public void SetUserInfo(ulong user_id, int vip_type)
        {
            user_id_ = user_id;
            vip_type_ = vip_type;
        }

        public string Pack()
        {
            var fields = new List<string>
            {
                ((int)id_).ToString(), Time.ToString(), user_id_.ToString(), vip_type_.ToString(),
                Clean(b_), Clean(ft_), Clean(fo_)
            };
            fields.AddRange(extra_.Select(kv => Clean(kv.Key) + "=" + Clean(kv.Value)));
            return string.Join("\t", fields) + "\r\n";
        }

        private static string Clean(string value)
        {
            return (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
