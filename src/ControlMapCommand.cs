/*
 * Undoable change that swaps one MIDI track's ControlMap, found by track ID, between before and
 * after snapshots. Execute and Undo each work on a clone of the passed CommandData.
 */
namespace dalroren
{
    public class CommandControlMapChanged: CommandChange
    {
        public CommandControlMapChanged()
        {
            ControlMapChanged = true;
        }
    }

    class ControlMapCommand : BaseCommand
    {
        string track_id_;
        ControlMap pre_;
        ControlMap current_; 

        public ControlMapCommand(string track_id, ControlMap pre, ControlMap current)
        {
            track_id_ = track_id;
            // Neither argument may be null. The snapshots are cloned here and again on each
            // Execute or Undo, so the stored maps are never handed to a track, and each redo or
            // undo starts from the same data.
            pre_ = pre.Clone();
            current_ = current.Clone();
            Change = new CommandControlMapChanged();
        }

        public override CommandData Execute(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach(MIDITrack t in ret.MIDITracks)
            {
                if(t.TrackID == track_id_)
                {
                    t.ControlMap = current_.Clone();
                    return ret;
                }
            }
            return ret;
        }

        public override CommandData Undo(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach (MIDITrack t in ret.MIDITracks)
            {
                if (t.TrackID == track_id_)
                {
                    t.ControlMap = pre_.Clone();
                    return ret;
                }
            }
            return ret;
        }
    }
}
