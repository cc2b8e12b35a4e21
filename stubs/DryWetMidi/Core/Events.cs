// Stand-in for Melanchall.DryWetMidi: the Core namespace's MIDI events (channel, system exclusive
// and meta events with their delta-times) and the file's time division.
using System;
using Melanchall.DryWetMidi.Common;

namespace Melanchall.DryWetMidi.Core
{
    public enum MidiEventType
    {
        NormalSysEx, EscapeSysEx,
        SequenceNumber, Text, CopyrightNotice, SequenceTrackName, InstrumentName, Lyric, Marker, CuePoint,
        ChannelPrefix, PortPrefix, EndOfTrack, SetTempo, SmpteOffset, TimeSignature, KeySignature,
        SequencerSpecific, UnknownMeta, ProgramName, DeviceName, CustomMeta,
        NoteOff, NoteOn, NoteAftertouch, ControlChange, ProgramChange, ChannelAftertouch, PitchBend,
        MidiTimeCode, SongPositionPointer, SongSelect, TuneRequest,
        TimingClock, Start, Continue, Stop, ActiveSensing, Reset
    }

    public abstract class MidiEvent
    {
        protected MidiEvent(MidiEventType eventType)
        {
            EventType = eventType;
        }

        public MidiEventType EventType { get; }

        public long DeltaTime { get; set; }

        /// <summary>
        /// A memberwise copy, so a cloned sysex event shares its Data array with the original;
        /// DryWetMidi's Clone is public and copies the event's data.
        /// </summary>
        internal MidiEvent Clone() => (MidiEvent)MemberwiseClone();

        public override string ToString() => EventType.ToString();
    }

    public abstract class ChannelEvent : MidiEvent
    {
        protected ChannelEvent(MidiEventType eventType) : base(eventType)
        {
        }

        public FourBitNumber Channel { get; set; }
    }

    public abstract class NoteEvent : ChannelEvent
    {
        protected NoteEvent(MidiEventType eventType, SevenBitNumber noteNumber, SevenBitNumber velocity) : base(eventType)
        {
            NoteNumber = noteNumber;
            Velocity = velocity;
        }

        public SevenBitNumber NoteNumber { get; set; }

        public SevenBitNumber Velocity { get; set; }
    }

    public sealed class NoteOnEvent : NoteEvent
    {
        public NoteOnEvent() : this(SevenBitNumber.MinValue, SevenBitNumber.MinValue)
        {
        }

        public NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : base(MidiEventType.NoteOn, noteNumber, velocity)
        {
        }
    }

    public sealed class NoteOffEvent : NoteEvent
    {
        public NoteOffEvent() : this(SevenBitNumber.MinValue, SevenBitNumber.MinValue)
        {
        }

        public NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : base(MidiEventType.NoteOff, noteNumber, velocity)
        {
        }
    }

    public sealed class NoteAftertouchEvent : ChannelEvent
    {
        public NoteAftertouchEvent() : base(MidiEventType.NoteAftertouch)
        {
        }

        public NoteAftertouchEvent(SevenBitNumber noteNumber, SevenBitNumber aftertouchValue) : this()
        {
            NoteNumber = noteNumber;
            AftertouchValue = aftertouchValue;
        }

        public SevenBitNumber NoteNumber { get; set; }

        public SevenBitNumber AftertouchValue { get; set; }
    }

    public sealed class ControlChangeEvent : ChannelEvent
    {
        public ControlChangeEvent() : base(MidiEventType.ControlChange)
        {
        }

        public ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : this()
        {
            ControlNumber = controlNumber;
            ControlValue = controlValue;
        }

        public SevenBitNumber ControlNumber { get; set; }

        public SevenBitNumber ControlValue { get; set; }
    }

    public sealed class ProgramChangeEvent : ChannelEvent
    {
        public ProgramChangeEvent() : base(MidiEventType.ProgramChange)
        {
        }

        public ProgramChangeEvent(SevenBitNumber programNumber) : this()
        {
            ProgramNumber = programNumber;
        }

        public SevenBitNumber ProgramNumber { get; set; }
    }

    public sealed class ChannelAftertouchEvent : ChannelEvent
    {
        public ChannelAftertouchEvent() : base(MidiEventType.ChannelAftertouch)
        {
        }

        public ChannelAftertouchEvent(SevenBitNumber aftertouchValue) : this()
        {
            AftertouchValue = aftertouchValue;
        }

        public SevenBitNumber AftertouchValue { get; set; }
    }

    public sealed class PitchBendEvent : ChannelEvent
    {
        private ushort pitch_value_ = 8192;

        public PitchBendEvent() : base(MidiEventType.PitchBend)
        {
        }

        public PitchBendEvent(ushort pitchValue) : this()
        {
            PitchValue = pitchValue;
        }

        // 14-bit value, 8192 is the centre.
        public ushort PitchValue
        {
            get { return pitch_value_; }
            set
            {
                if (value > 16383)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Pitch value is out of range.");
                }
                pitch_value_ = value;
            }
        }
    }

    public abstract class SysExEvent : MidiEvent
    {
        protected SysExEvent(MidiEventType eventType, byte[] data) : base(eventType)
        {
            Data = data;
        }

        public byte[] Data { get; set; }
    }

    public sealed class NormalSysExEvent : SysExEvent
    {
        public NormalSysExEvent() : this(new byte[0])
        {
        }

        public NormalSysExEvent(byte[] data) : base(MidiEventType.NormalSysEx, data)
        {
        }
    }

    public sealed class EscapeSysExEvent : SysExEvent
    {
        public EscapeSysExEvent(byte[] data) : base(MidiEventType.EscapeSysEx, data)
        {
        }
    }

    public abstract class MetaEvent : MidiEvent
    {
        protected MetaEvent(MidiEventType eventType) : base(eventType)
        {
        }
    }

    public abstract class BaseTextEvent : MetaEvent
    {
        protected BaseTextEvent(MidiEventType eventType, string text) : base(eventType)
        {
            Text = text;
        }

        public string Text { get; set; }
    }

    public sealed class TextEvent : BaseTextEvent
    {
        public TextEvent(string text) : base(MidiEventType.Text, text)
        {
        }
    }

    public sealed class CopyrightNoticeEvent : BaseTextEvent
    {
        public CopyrightNoticeEvent(string text) : base(MidiEventType.CopyrightNotice, text)
        {
        }
    }

    public sealed class SequenceTrackNameEvent : BaseTextEvent
    {
        public SequenceTrackNameEvent(string text) : base(MidiEventType.SequenceTrackName, text)
        {
        }
    }

    public sealed class InstrumentNameEvent : BaseTextEvent
    {
        public InstrumentNameEvent(string text) : base(MidiEventType.InstrumentName, text)
        {
        }
    }

    public sealed class LyricEvent : BaseTextEvent
    {
        public LyricEvent(string text) : base(MidiEventType.Lyric, text)
        {
        }
    }

    public sealed class MarkerEvent : BaseTextEvent
    {
        public MarkerEvent(string text) : base(MidiEventType.Marker, text)
        {
        }
    }

    public sealed class CuePointEvent : BaseTextEvent
    {
        public CuePointEvent(string text) : base(MidiEventType.CuePoint, text)
        {
        }
    }

    public sealed class SetTempoEvent : MetaEvent
    {
        public SetTempoEvent(long microsecondsPerQuarterNote) : base(MidiEventType.SetTempo)
        {
            MicrosecondsPerQuarterNote = microsecondsPerQuarterNote;
        }

        /// <summary>
        /// Any value is accepted here, whereas DryWetMidi rejects one that is not positive;
        /// DryWetMidi also offers a parameterless constructor giving 500000, which this stub lacks.
        /// </summary>
        public long MicrosecondsPerQuarterNote { get; set; }
    }

    /// <summary>
    /// DryWetMidi's event also carries ClocksPerClick and ThirtySecondNotesPerBeat and checks that
    /// Denominator is a power of two; this stub has neither property nor the check, so those values
    /// are lost on reading and writing always uses 24 and 8.
    /// </summary>
    public sealed class TimeSignatureEvent : MetaEvent
    {
        public TimeSignatureEvent(byte numerator, byte denominator) : base(MidiEventType.TimeSignature)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public byte Numerator { get; set; }

        // The beat unit itself (4 for a quarter note), not its power of two.
        public byte Denominator { get; set; }
    }

    public abstract class TimeDivision
    {
        public abstract TimeDivision Clone();
    }

    public sealed class TicksPerQuarterNoteTimeDivision : TimeDivision
    {
        public TicksPerQuarterNoteTimeDivision() : this(96)
        {
        }

        public TicksPerQuarterNoteTimeDivision(short ticksPerQuarterNote)
        {
            if (ticksPerQuarterNote <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ticksPerQuarterNote), ticksPerQuarterNote, "Ticks per quarter note must be positive.");
            }
            TicksPerQuarterNote = ticksPerQuarterNote;
        }

        public short TicksPerQuarterNote { get; }

        public override TimeDivision Clone() => new TicksPerQuarterNoteTimeDivision(TicksPerQuarterNote);

        public override bool Equals(object obj) => (obj as TicksPerQuarterNoteTimeDivision)?.TicksPerQuarterNote == TicksPerQuarterNote;

        public override int GetHashCode() => TicksPerQuarterNote;
    }
}
