/*
 * The output device of one MidiPlayer. The players share the one synthesizer of MIDIOutput, so
 * each hands its events on to it; the track volume scales the velocity of the notes it starts, and
 * turning its notes off releases only the notes this output started.
 */
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Devices;
using System;
using System.Collections.Generic;

namespace dalroren.Player
{
    public class SingerTrackOutput : IOutputDevice
    {
        private readonly object lock_ = new object();
        private readonly HashSet<(byte, byte)> sounding_ = new HashSet<(byte, byte)>();

        public event EventHandler<MidiEventSentEventArgs> EventSent;

        public StereoVolume Volume { get; set; } = StereoVolume.Max;

        public void PrepareForEventsSending()
        {
            MIDIOutput.Get().PrepareForEventsSending();
        }

        public void SendEvent(MidiEvent midiEvent)
        {
            if (midiEvent is NoteOnEvent note_on && note_on.Velocity > 0)
            {
                byte velocity = Velocity(note_on.Velocity, Volume);
                if (velocity == 0)
                {
                    return;
                }
                midiEvent = new NoteOnEvent(note_on.NoteNumber, (SevenBitNumber)velocity) { Channel = note_on.Channel, DeltaTime = note_on.DeltaTime };
                lock (lock_)
                {
                    sounding_.Add((note_on.Channel, note_on.NoteNumber));
                }
            }
            else if (midiEvent is NoteEvent note_off)
            {
                lock (lock_)
                {
                    if (!sounding_.Remove((note_off.Channel, note_off.NoteNumber)))
                    {
                        return;
                    }
                }
            }
            MIDIOutput.Get().SendEvent(midiEvent);
            EventSent?.Invoke(this, new MidiEventSentEventArgs(midiEvent));
        }

        // A note's velocity stands for its loudness: the track volume times the mean of the two
        // sides; a muted track's notes get velocity 0 and so never start.
        public static byte Velocity(byte velocity, StereoVolume volume)
        {
            return volume.Mute ? (byte)0 : (byte)Math.Max(0, Math.Min(127, Math.Round(velocity * volume.Volume * (volume.LeftVolume + volume.RightVolume) / 2)));
        }

        public void TurnAllNotesOff()
        {
            List<(byte, byte)> notes;
            lock (lock_)
            {
                notes = new List<(byte, byte)>(sounding_);
                sounding_.Clear();
            }
            foreach (var (channel, note) in notes)
            {
                MIDIOutput.Get().SendEvent(new NoteOffEvent((SevenBitNumber)note, SevenBitNumber.MinValue) { Channel = (FourBitNumber)channel });
            }
        }

        // The synthesizer belongs to MIDIOutput and stays open for the other players.
        public void Dispose()
        {
            TurnAllNotesOff();
        }
    }
}
