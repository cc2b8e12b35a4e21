using Melanchall.DryWetMidi.Common;

namespace dalroren
{
    /// <summary>
    /// One value of a MIDI controller curve at a time in ticks.
    /// </summary>
    public class ControlItem
    {
        public long Time { get; set; }

        public SevenBitNumber Value { get; set; }
    }
}
