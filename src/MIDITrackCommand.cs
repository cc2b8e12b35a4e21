/*
 * Undoable adding and removing of MIDI tracks. Execute appends the added tracks and removes every
 * track that has the deleted track's ID; Undo reverses both steps. Each works on a clone of the
 * passed CommandData.
 */
using dalroren.Player;
using System.Collections.Generic;

namespace dalroren
{
    public class CommandMIDITracksChanged: CommandChange
    {
        public CommandMIDITracksChanged()
        {
            MIDITrackChanged = true;
            KeyboardSettingsChanged = true;
        }
    }

    class MIDITrackCommand : BaseCommand
    {
        List<MIDITrack> add_;

        MIDITrack del_;

        public MIDITrackCommand(List<MIDITrack> add, MIDITrack del)
        {
            add_ = add;
            // Both are kept by reference, and either may be null.
            del_ = del;
            Change = new CommandMIDITracksChanged();
        }

        public override CommandData Execute(CommandData current)
        {
            CommandData ret = current.Clone();
            if(add_ != null)
            {
                foreach(var a in add_)
                {
                    ret.MIDITracks.Add(a);
                }
            }
            if(del_ != null)
            {
                // Removal comes after adding, so an added track with the same ID as del_ is
                // removed again.
                ret.MIDITracks.RemoveAll(s=> { return s.TrackID == del_.TrackID; });
            }
            return ret;
        }

        public override CommandData Undo(CommandData current)
        {
            CommandData ret = current.Clone();
            if (del_ != null)
            {
                // The restored track goes to the end of the list, not back to its old position.
                ret.MIDITracks.Add(del_);
            }
            if (add_ != null)
            {
                foreach (var a in add_)
                {
                    ret.MIDITracks.RemoveAll(s => { return s.TrackID == a.TrackID; });
                }
            }
            return ret;
        }
    }
}
