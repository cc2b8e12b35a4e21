/*
 * Undoable change of one beat-item track's keyboard settings, found by track ID. Execute and Undo
 * copy a stored snapshot into the track's existing KeyboardSettings object inside a clone of the
 * passed CommandData.
 */
namespace dalroren
{
    public class KeyboardSettingsCommandChanged : CommandChange
    {
        public KeyboardSettingsCommandChanged()
        {
            KeyboardSettingsChanged = true;
        }
    }

    class KeyboardSettingsCommand : BaseCommand
    {
        string track_id_;
        KeyboardSettings pre_;
        KeyboardSettings current_;

        public KeyboardSettingsCommand(string track_id, KeyboardSettings pre, KeyboardSettings current)
        {
            track_id_ = track_id;
            // Cloned so that later edits to the caller's objects cannot alter the snapshots;
            // neither argument may be null.
            pre_ = pre.Clone();
            current_ = current.Clone();
            Change = new KeyboardSettingsCommandChanged();
        }

        public override CommandData Execute(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach (BeatItemsTrack t in ret.BeatItemsTracks)
            {
                if (t.TrackID == track_id_)
                {
                    // Reset copies the values instead of assigning current_, so current_ is never
                    // attached to a track and stays the same for repeated redo.
                    t.Keyboard.Reset(current_);
                    return ret;
                }
            }
            return ret;
        }

        public override CommandData Undo(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach (BeatItemsTrack t in ret.BeatItemsTracks)
            {
                if (t.TrackID == track_id_)
                {
                    t.Keyboard.Reset(pre_);
                    return ret;
                }
            }
            return ret;
        }
    }
}
