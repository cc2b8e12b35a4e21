/*
 * Change notice that a track's program changed; it carries that track's ID.
 */
using dalroren.Player;

namespace dalroren
{
    public class TrackProgramCommandChanged : CommandChange
    {
        public string TrackID { get; }
        public TrackProgramCommandChanged(string track_id)
        {
            TrackID = track_id;
            TrackProgramChanged = true;
        }
    }
}
