/*
 * Describes an audio accompaniment track by file path and time offset, and checks that the file
 * opens as audio. AccompanimentList copies a whole set of these tracks with one Clone per entry.
 */
using System;

namespace dalroren
{
    public class AccompanimentInfo : BaseTrackInfo
    {
        public string Path
        { get; private set; }

        public TimeSpan Offset
        { get; set; }

        /// <summary>
        /// The path is also passed to the base class as the track name.
        /// </summary>
        public AccompanimentInfo(string track_id, string path, TimeSpan offset) : base(TrackType.Accompaniment, track_id, path)
        {
            Path = path;
            Offset = offset;
        }

        public AccompanimentInfo Clone()
        {
            // The copy shares this object's CommonTrackInfo, so a volume or EQ change on either
            // one shows on both. Its Name is set back to the path by the constructor.
            return new AccompanimentInfo(TrackID, Path, Offset)
            {
                irrevocable_ = irrevocable_,
                SortIndex = SortIndex
            };
        }

        /// <summary>
        /// Same as Clone but with a new path, which also becomes the name.
        /// </summary>
        public AccompanimentInfo Clone(string path)
        {
            return new AccompanimentInfo(TrackID, path, Offset)
            {
                irrevocable_ = irrevocable_,
                SortIndex = SortIndex
            };
        }

        public bool IsValidate()
        {
            try
            {
                if (string.IsNullOrEmpty(Path))
                {
                    return false;
                }
                // Opening the file with NAudio is the whole test. A missing file, or one it cannot
                // read, throws; the exception is logged and the method returns false. The reader
                // is disposed straight away.
                using (NAudio.Wave.AudioFileReader r = new NAudio.Wave.AudioFileReader(Path))
                {

                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return false;
        }
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }

    public class AccompanimentList : System.Collections.Generic.List<AccompanimentInfo>
    {
        public AccompanimentList Clone()
        {
            AccompanimentList list = new AccompanimentList();
            foreach (AccompanimentInfo i in this)
            {
                list.Add(i.Clone());
            }
            return list;
        }
    }
}
