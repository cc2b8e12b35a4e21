/*
 * Stores a MIDI track's bank and program from before and after a change. Execute writes the new
 * pair and Undo writes the old one, each into a clone of the command data, on the track whose ID
 * matches. Both go through Set, so the two directions differ only in which stored pair they pass.
 */
using System.Linq;

namespace dalroren
{
    /// <summary>
    /// Sets the bank and program of a MIDI track as one undoable step.
    /// </summary>
    class SetTrackProgramCommand : BaseCommand
    {
        string track_id_;
        int pre_bank_;
        byte pre_program_;
        int current_bank_;
        byte current_program_;

        public SetTrackProgramCommand(string track_id, int pre_bank, byte pre_program, int current_bank, byte current_program)
        {
            track_id_ = track_id;
            pre_bank_ = pre_bank;
            pre_program_ = pre_program;
            current_bank_ = current_bank;
            current_program_ = current_program;
            Change = new TrackProgramCommandChanged(track_id);
        }

        public override CommandData Execute(CommandData current)
        {
            return Set(current, current_bank_, current_program_);
        }

        public override CommandData Undo(CommandData current)
        {
            return Set(current, pre_bank_, pre_program_);
        }

        CommandData Set(CommandData current, int bank, byte program)
        {
            CommandData ret = current.Clone();
            MIDITrack track = ret.MIDITracks.FirstOrDefault(t => t.TrackID == track_id_);
            // A track ID that matches no track is not an error: the clone comes back with no bank
            // or program changed.
            if (track != null)
            {
                track.Bank = bank;
                track.Program = program;
            }
            return ret;
        }
    }
}
