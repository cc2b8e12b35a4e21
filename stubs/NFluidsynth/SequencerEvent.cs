// Stand-in for NFluidsynth's SequencerEvent: the handle of a sequencer event handed to a SequencerEventCallback in src/Fluidsynth;
// nothing in the program creates one.
using System;

namespace Fluidsynth
{
    public class SequencerEvent : FluidsynthObject
    {
        protected internal SequencerEvent(IntPtr handle)
            : base(handle)
        {
        }
    }
}
