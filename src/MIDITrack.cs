/*
 * A MIDI instrument track: note items and keyboard settings from the base class, plus bank,
 * program, channel and a controller map. MIDITrackList copies a set of tracks by calling Clone on
 * each one.
 */
using dalroren.MidiControl;
using dalroren.Player;
using System.Collections.Generic;
using System.Linq;

namespace dalroren
{
    public class MIDITrack : BeatItemsTrack
    {
        public int Bank
        { get; set; }
        public byte Program
        { get; set; }
        public byte Channel
        { get; set; }

        public ControlMap ControlMap
        { get; set; }

        public MIDITrack(List<BeatItem> items, KeyboardSettings keybard, string id, string name, int bank, byte program, byte channel, ControlMap control_changes) : base(items, keybard, TrackType.MIDI, id, name)
        {
            Bank = bank;
            Program = program;
            Channel = channel;
            ControlMap = control_changes;
        }

        public MIDITrack Clone()
        {
            // Items.ToList copies the BeatItem structs into a new list, and Keyboard and
            // ControlMap are cloned. irrevocable_ is shared, so volume and EQ stay common to both
            // tracks.
            return new MIDITrack(Items.ToList(), Keyboard.Clone(), TrackID, Name, Bank, Program, Channel, ControlMap.Clone())
            {
                irrevocable_ = irrevocable_,
                SortIndex = SortIndex
            };
        }

        public MIDITrack Clone(List<BeatItem> items)
        {
            // Uses the given items list as it is, without copying it.
            return new MIDITrack(items, Keyboard.Clone(), TrackID, Name, Bank, Program, Channel, ControlMap.Clone())
            {
                irrevocable_ = irrevocable_,
                SortIndex = SortIndex
            };
        }
    }

    public class MIDITrackList : System.Collections.Generic.List<MIDITrack>
    {
        public MIDITrackList Clone()
        {
            MIDITrackList list = new MIDITrackList();
            foreach(MIDITrack i in this)
            {
                list.Add(i.Clone());
            }
            return list;
        }
    }
}
