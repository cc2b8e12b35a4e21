// Stand-in for NFluidsynth's MidiEvent: the handle of a MIDI event handed to a MidiEventHandler in src/Fluidsynth;
// nothing in the program creates one.
using System;

namespace Fluidsynth
{
    public class MidiEvent : FluidsynthObject
    {
        protected internal MidiEvent(IntPtr handle)
            : base(handle)
        {
        }
    }
}
