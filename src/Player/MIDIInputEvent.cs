/*
 * One key pressed or released on the MIDI input while recording: the note's track (its key),
 * whether it sounds, the playback time it came at and its velocity.
 */
using System;

namespace dalroren.Player
{
    public struct MIDIInputEvent
    {
        public int Track;
        public bool On;
        public TimeSpan Tick;
        public byte Velocity;
    }
}
