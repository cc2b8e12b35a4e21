/*
 * Lightweight entry in the track list, holding only identity, type, display name and position.
 * TrackerManager creates these from BaseTrackInfo and rewrites SortIndex to match each entry's
 * index after every sync.
 */
namespace dalroren
{
    public class Track
    {
        /// <summary>
        /// 轨道ID
        /// </summary>
        public string TrackID { get; set; }

        /// <summary>
        /// 轨道类型
        /// </summary>
        public TrackType Type { get; set; }

        /// <summary>
        /// 轨道名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 排序值
        /// </summary>
        public int SortIndex { get; set; }

        public Track(TrackType type, string id, string name)
        {
            TrackID = id;
            Type = type;
            Name = name;
        }
    }
}
