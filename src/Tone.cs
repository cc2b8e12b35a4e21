/*
 * Undoable pitch-point edit for one singer track found by ID. Execute and Undo clone the command
 * data and assign the after or before points to the first track whose ID matches. If no track
 * matches, the clone is returned unchanged.
 */
namespace dalroren
{
    public class CommandToneChanged : CommandChange
    {
        public CommandToneChanged()
        {
            ToneChanged = true;
        }
    }
    class ToneCommand : BaseCommand
    {
        string track_id_;
        TonePonits pre_;
        TonePonits current_;
        public ToneCommand(string track_id, TonePonits pre, TonePonits current)
        {
            track_id_ = track_id;
            // Null is allowed and stays null, so executing or undoing to a null snapshot clears
            // the track's Tone.
            pre_ = pre?.Clone();
            current_ = current?.Clone();
            Change = new CommandToneChanged();
        }
        public override CommandData Execute(CommandData current)
        {
            var cmd = current.Clone();
            foreach (var track in cmd.SingerTracks)
            {
                if (track.TrackID == track_id_)
                {
                    // The command's own stored instance is assigned, not a further copy.
                    track.Tone = current_;
                    return cmd;
                }
            }
            return cmd;
        }

        public override CommandData Undo(CommandData current)
        {
            var cmd = current.Clone();
            foreach (var track in cmd.SingerTracks)
            {
                if (track.TrackID == track_id_)
                {
                    track.Tone = pre_;
                    return cmd;
                }
            }
            return cmd;
        }
    }
}
