/*
 * Common state of every track kind: ID, name, type, sort position, and volume and EQ settings that
 * live in a separate CommonTrackInfo object.
 */
using dalroren.Player;

namespace dalroren
{
    public class BaseTrackInfo
    {
        public string TrackID { get; private set; }
        public string Name { get; private set; }
        public TrackType Type { get; private set; }
        /// <summary>
        /// Reads and writes go straight to irrevocable_, so every track object that shares that
        /// instance sees the same value.
        /// </summary>
        public StereoVolume MasterVolume
        {
            get
            {
                return irrevocable_.MasterVolume;
            }
            set
            {
                irrevocable_.MasterVolume = value;
            }
        }
        public string EQProgram
        {
            get
            {
                return irrevocable_.EQProgram;
            }
            set
            {
                irrevocable_.EQProgram = value;
            }
        }

        public int SortIndex { get; protected set; }

        /// <summary>
        /// The derived Clone methods assign this reference to the copy rather than copying the
        /// object.
        /// </summary>
        protected internal CommonTrackInfo irrevocable_ = new CommonTrackInfo();

        public BaseTrackInfo(TrackType type, string id, string name)
        {
            TrackID = id;
            Type = type;
            Name = name;
        }
        public void SetTrackName(string name)
        {
            Name = name;
        }

        public void SetSortIndex(int index)
        {
            SortIndex = index;
        }
        public void SetTrackID(string track_id)
        {
            TrackID = track_id;
        }
    }
}
