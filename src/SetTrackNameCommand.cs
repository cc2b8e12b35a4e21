/*
 * Undoable rename of any track, found by ID among all tracks; for a singer track, the singer info
 * is swapped along with the name. Execute and Undo mirror each other, each working on a clone of
 * the passed CommandData.
 */
using dalroren.Player;
using System;

namespace dalroren
{
    public class CommandSetTrackNameCommandChanged : CommandChange
    {
        public CommandSetTrackNameCommandChanged()
        {
            TrackNameChanged = true;
        }
    }

    class SetTrackNameCommand : BaseCommand
    {
        string track_id_;
        string pre_name_;
        string current_name_;

        SingerInfo pre_singer_ = null;
        SingerInfo current_singer_ = null;

        public SetTrackNameCommand(string track_id, string pre_name, SingerInfo pre_singer,  string current_name, SingerInfo current_singer)
        {
            track_id_ = track_id;
            pre_name_ = pre_name;
            current_name_ = current_name;
            // The singer snapshots are cloned, so later edits by the caller do not reach them; a
            // null argument stays null.
            pre_singer_ = pre_singer?.Clone();
            current_singer_ = current_singer?.Clone();
            Change = new CommandSetTrackNameCommandChanged();
        }

        public override CommandData Execute(CommandData current)
        {
            CommandData ret = current.Clone();
            // Only the first track with a matching ID is changed; if none matches, the clone is
            // returned unchanged.
            foreach (BaseTrackInfo t in ret.AllTracks)
            {
                if (t.TrackID == track_id_)
                {
                    t.SetTrackName(current_name_);
                    // A track whose Type is Singer is taken to be a SingerTrack, and the as-cast
                    // sets the singer stored for this direction.
                    if (t.Type == TrackType.Singer)
                    {
                        (t as SingerTrack).SetSingerInfo(current_singer_);
                    }
                    return ret;
                }
            }
            return ret;
        }

        public override CommandData Undo(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach (BaseTrackInfo t in ret.AllTracks)
            {
                if (t.TrackID == track_id_)
                {
                    t.SetTrackName(pre_name_);
                    if (t.Type == TrackType.Singer)
                    {
                        (t as SingerTrack).SetSingerInfo(pre_singer_);
                    }
                    return ret;
                }
            }
            return ret;
        }
    }
}
