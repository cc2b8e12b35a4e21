// Stand-in for Melanchall.DryWetMidi: the Core namespace's MIDI file, its chunks and reading
// settings. The chunk layout is checked here by the reading policies; the byte-level event
// reading and writing is handed on to NAudio's NAudio.Midi.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Melanchall.DryWetMidi.Common;
using NAudioMidi = NAudio.Midi;

namespace Melanchall.DryWetMidi.Core
{
    public enum MidiFileFormat { SingleTrack = 0, MultiTrack = 1, MultiSequence = 2 }

    public enum NoHeaderChunkPolicy { Abort, Ignore }

    public enum NotEnoughBytesPolicy { Abort, Ignore }

    public enum InvalidSystemCommonEventParameterValuePolicy { Abort, SnapToLimits }

    public enum InvalidChannelEventParameterValuePolicy { Abort, ReadValid, SnapToLimits }

    public enum InvalidMetaEventParameterValuePolicy { Abort, SnapToLimits }

    public enum UnknownChannelEventPolicy { Abort, SkipStatusByte, SkipStatusByteAndOneDataByte, SkipStatusByteAndTwoDataBytes }

    public enum UnknownFileFormatPolicy { Abort, Ignore }

    public enum InvalidChunkSizePolicy { Abort, Ignore }

    public enum MissedEndOfTrackPolicy { Ignore, Abort }

    public enum UnknownChunkIdPolicy { ReadAsUnknownChunk, Skip, Abort }

    public enum ExtraTrackChunkPolicy { Read, Skip }

    public enum UnexpectedTrackChunksCountPolicy { Ignore, Abort }

    // The event-level policies are taken as given: NAudio reads events leniently.
    public sealed class ReadingSettings
    {
        public Encoding TextEncoding { get; set; } = Encoding.ASCII;
        public NoHeaderChunkPolicy NoHeaderChunkPolicy { get; set; }
        public NotEnoughBytesPolicy NotEnoughBytesPolicy { get; set; }
        public InvalidSystemCommonEventParameterValuePolicy InvalidSystemCommonEventParameterValuePolicy { get; set; }
        public InvalidChannelEventParameterValuePolicy InvalidChannelEventParameterValuePolicy { get; set; }
        public InvalidMetaEventParameterValuePolicy InvalidMetaEventParameterValuePolicy { get; set; }
        public UnknownChannelEventPolicy UnknownChannelEventPolicy { get; set; }
        public UnknownFileFormatPolicy UnknownFileFormatPolicy { get; set; }
        public InvalidChunkSizePolicy InvalidChunkSizePolicy { get; set; }
        public MissedEndOfTrackPolicy MissedEndOfTrackPolicy { get; set; }
        public UnknownChunkIdPolicy UnknownChunkIdPolicy { get; set; }
        public ExtraTrackChunkPolicy ExtraTrackChunkPolicy { get; set; }
        public UnexpectedTrackChunksCountPolicy UnexpectedTrackChunksCountPolicy { get; set; }
    }

    public abstract class MidiChunk
    {
    }

    public sealed class EventsCollection : Collection<MidiEvent>
    {
        public void AddRange(IEnumerable<MidiEvent> events)
        {
            foreach (var midi_event in events)
            {
                Add(midi_event);
            }
        }
    }

    public sealed class TrackChunk : MidiChunk
    {
        public TrackChunk()
        {
        }

        public TrackChunk(IEnumerable<MidiEvent> events)
        {
            Events.AddRange(events);
        }

        public TrackChunk(params MidiEvent[] events) : this((IEnumerable<MidiEvent>)events)
        {
        }

        public EventsCollection Events { get; } = new EventsCollection();
    }

    public sealed class ChunksCollection : Collection<MidiChunk>
    {
    }

    public sealed class MidiFile
    {
        public MidiFile()
        {
        }

        public MidiFile(IEnumerable<MidiChunk> chunks)
        {
            foreach (var chunk in chunks)
            {
                Chunks.Add(chunk);
            }
        }

        public MidiFile(params MidiChunk[] chunks) : this((IEnumerable<MidiChunk>)chunks)
        {
        }

        public TimeDivision TimeDivision { get; set; } = new TicksPerQuarterNoteTimeDivision();

        public ChunksCollection Chunks { get; } = new ChunksCollection();

        public IEnumerable<TrackChunk> GetTrackChunks() => Chunks.OfType<TrackChunk>();

        public static MidiFile Read(string filePath, ReadingSettings settings = null)
        {
            settings = settings ?? new ReadingSettings();
            var naudio_file = new NAudioMidi.MidiFile(new MemoryStream(CheckedChunks(File.ReadAllBytes(filePath), settings)), false);
            var file = new MidiFile { TimeDivision = new TicksPerQuarterNoteTimeDivision((short)naudio_file.DeltaTicksPerQuarterNote) };
            for (int i = 0; i < naudio_file.Tracks; i++)
            {
                var chunk = new TrackChunk();
                long previous_time = 0;
                foreach (var naudio_event in naudio_file.Events[i])
                {
                    // Events with no class here, such as key signature, SMPTE offset or
                    // sequencer-specific ones, come back null and are dropped, while DryWetMidi
                    // keeps them; previous_time moves only on kept events, so a dropped event's
                    // delta folds into the next one, e.g. kept at 40, dropped at 100, kept at 150
                    // gives that last one a delta of 110.
                    var midi_event = FromNAudio(naudio_event, settings.TextEncoding ?? Encoding.ASCII);
                    if (midi_event != null)
                    {
                        midi_event.DeltaTime = naudio_event.AbsoluteTime - previous_time;
                        previous_time = naudio_event.AbsoluteTime;
                        chunk.Events.Add(midi_event);
                    }
                }
                file.Chunks.Add(chunk);
            }
            return file;
        }

        public void Write(string filePath, bool overwriteFile = false, MidiFileFormat format = MidiFileFormat.MultiTrack)
        {
            if (!overwriteFile && File.Exists(filePath))
            {
                throw new IOException($"File {filePath} already exists.");
            }
            short ticks_per_quarter_note = (TimeDivision as TicksPerQuarterNoteTimeDivision)?.TicksPerQuarterNote ?? 96;
            var collection = new NAudioMidi.MidiEventCollection((int)format, ticks_per_quarter_note);
            foreach (var track in GetTrackChunks())
            {
                // Whole tracks are added as they are: NAudio's AddEvent would move events between tracks.
                var naudio_events = new List<NAudioMidi.MidiEvent>();
                long time = 0;
                foreach (var midi_event in track.Events)
                {
                    time += midi_event.DeltaTime;
                    var naudio_event = ToNAudio(midi_event, time);
                    if (naudio_event != null)
                    {
                        naudio_events.Add(naudio_event);
                    }
                }
                naudio_events.Add(new NAudioMidi.MetaEvent(NAudioMidi.MetaEventType.EndTrack, 0, time));
                collection.AddTrack(naudio_events);
            }
            collection.PrepareForExport();
            NAudioMidi.MidiFile.Export(filePath, collection);
        }

        // Rebuilds the byte stream with a header and only the track chunks the settings keep, so
        // that NAudio reads a well-formed file.
        private static byte[] CheckedChunks(byte[] bytes, ReadingSettings settings)
        {
            int position = 0;
            int format = 1;
            int declared_tracks = -1;
            short division = 96;
            var tracks = new List<byte[]>();
            while (position + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, position, 4);
                long size = ((long)bytes[position + 4] << 24) | ((long)bytes[position + 5] << 16) | ((long)bytes[position + 6] << 8) | bytes[position + 7];
                position += 8;
                if (size > bytes.Length - position)
                {
                    if (settings.NotEnoughBytesPolicy == NotEnoughBytesPolicy.Abort && settings.InvalidChunkSizePolicy == InvalidChunkSizePolicy.Abort)
                    {
                        // Each failure in this method throws InvalidDataException, unlike
                        // DryWetMidi, which throws its own types such as NotEnoughBytesException,
                        // NoHeaderChunkException or UnknownChunkException.
                        throw new InvalidDataException($"Chunk {id} is longer than the file.");
                    }
                    size = bytes.Length - position;
                }
                if (id == "MThd" && declared_tracks < 0 && tracks.Count == 0)
                {
                    format = (bytes[position] << 8) | bytes[position + 1];
                    declared_tracks = (bytes[position + 2] << 8) | bytes[position + 3];
                    division = (short)((bytes[position + 4] << 8) | bytes[position + 5]);
                    if (format > 2 && settings.UnknownFileFormatPolicy == UnknownFileFormatPolicy.Abort)
                    {
                        throw new InvalidDataException($"Unknown file format {format}.");
                    }
                }
                else if (id == "MTrk")
                {
                    if (declared_tracks >= 0 && tracks.Count >= declared_tracks && settings.ExtraTrackChunkPolicy == ExtraTrackChunkPolicy.Skip)
                    {
                        position += (int)size;
                        continue;
                    }
                    tracks.Add(bytes.Skip(position).Take((int)size).ToArray());
                }
                else if (settings.UnknownChunkIdPolicy == UnknownChunkIdPolicy.Abort)
                {
                    throw new InvalidDataException($"Unknown chunk {id}.");
                }
                position += (int)size;
            }
            if (declared_tracks < 0 && settings.NoHeaderChunkPolicy == NoHeaderChunkPolicy.Abort)
            {
                throw new InvalidDataException("The file has no header chunk.");
            }
            if (declared_tracks >= 0 && declared_tracks != tracks.Count && settings.UnexpectedTrackChunksCountPolicy == UnexpectedTrackChunksCountPolicy.Abort)
            {
                throw new InvalidDataException($"The header declares {declared_tracks} track chunks, the file has {tracks.Count}.");
            }
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);
            writer.Write(Encoding.ASCII.GetBytes("MThd"));
            WriteBigEndian(writer, 6, 4);
            WriteBigEndian(writer, format > 2 || (format == 0 && tracks.Count != 1) ? 1 : format, 2);
            WriteBigEndian(writer, tracks.Count, 2);
            WriteBigEndian(writer, division, 2);
            foreach (var track in tracks)
            {
                writer.Write(Encoding.ASCII.GetBytes("MTrk"));
                WriteBigEndian(writer, track.Length, 4);
                writer.Write(track);
            }
            return output.ToArray();
        }

        private static void WriteBigEndian(BinaryWriter writer, int value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                writer.Write((byte)(value >> (8 * i)));
            }
        }

        private static MidiEvent FromNAudio(NAudioMidi.MidiEvent e, Encoding encoding)
        {
            var channel = new FourBitNumber((byte)((e.Channel - 1) & 0x0F));
            switch (e)
            {
                case NAudioMidi.NoteEvent note when e.CommandCode == NAudioMidi.MidiCommandCode.NoteOn:
                    return new NoteOnEvent((SevenBitNumber)(byte)note.NoteNumber, (SevenBitNumber)(byte)note.Velocity) { Channel = channel };
                case NAudioMidi.NoteEvent note when e.CommandCode == NAudioMidi.MidiCommandCode.NoteOff:
                    return new NoteOffEvent((SevenBitNumber)(byte)note.NoteNumber, (SevenBitNumber)(byte)note.Velocity) { Channel = channel };
                case NAudioMidi.NoteEvent note when e.CommandCode == NAudioMidi.MidiCommandCode.KeyAfterTouch:
                    return new NoteAftertouchEvent((SevenBitNumber)(byte)note.NoteNumber, (SevenBitNumber)(byte)note.Velocity) { Channel = channel };
                case NAudioMidi.ControlChangeEvent control:
                    return new ControlChangeEvent((SevenBitNumber)(byte)control.Controller, (SevenBitNumber)(byte)control.ControllerValue) { Channel = channel };
                case NAudioMidi.PatchChangeEvent patch:
                    return new ProgramChangeEvent((SevenBitNumber)(byte)patch.Patch) { Channel = channel };
                case NAudioMidi.ChannelAfterTouchEvent aftertouch:
                    return new ChannelAftertouchEvent((SevenBitNumber)(byte)aftertouch.AfterTouchPressure) { Channel = channel };
                case NAudioMidi.PitchWheelChangeEvent pitch:
                    return new PitchBendEvent((ushort)pitch.Pitch) { Channel = channel };
                case NAudioMidi.SysexEvent sysex:
                    // Every sysex comes back as a NormalSysExEvent, while DryWetMidi reads one
                    // that starts with F7 as an EscapeSysExEvent.
                    return new NormalSysExEvent(SysExData(sysex));
                case NAudioMidi.TempoEvent tempo:
                    return new SetTempoEvent(tempo.MicrosecondsPerQuarterNote);
                case NAudioMidi.TimeSignatureEvent signature:
                    return new TimeSignatureEvent((byte)signature.Numerator, (byte)(1 << signature.Denominator));
                case NAudioMidi.TextEvent text:
                    string value = encoding.GetString(text.Data);
                    switch (text.MetaEventType)
                    {
                        case NAudioMidi.MetaEventType.TextEvent: return new TextEvent(value);
                        case NAudioMidi.MetaEventType.Copyright: return new CopyrightNoticeEvent(value);
                        case NAudioMidi.MetaEventType.SequenceTrackName: return new SequenceTrackNameEvent(value);
                        case NAudioMidi.MetaEventType.TrackInstrumentName: return new InstrumentNameEvent(value);
                        case NAudioMidi.MetaEventType.Lyric: return new LyricEvent(value);
                        case NAudioMidi.MetaEventType.Marker: return new MarkerEvent(value);
                        case NAudioMidi.MetaEventType.CuePoint: return new CuePointEvent(value);
                    }
                    return null;
                default:
                    // End of track and the other meta and system events play no part here.
                    return null;
            }
        }

        // NAudio keeps a file's sysex bytes as read up to F7, the length prefix included; its
        // Export writes them back, which gives delta-time, F0, length, data, F7.
        private static byte[] SysExData(NAudioMidi.SysexEvent sysex)
        {
            var stream = new MemoryStream();
            long time = sysex.AbsoluteTime;
            sysex.Export(ref time, new BinaryWriter(stream));
            byte[] bytes = stream.ToArray();
            int position = 0;
            while (bytes[position++] >= 0x80)
            {
            }
            position++;
            while (position < bytes.Length - 1 && bytes[position++] >= 0x80)
            {
            }
            return bytes.Skip(position).Take(bytes.Length - 1 - position).ToArray();
        }

        private static NAudioMidi.MidiEvent ToNAudio(MidiEvent e, long time)
        {
            int channel = e is ChannelEvent channel_event ? channel_event.Channel + 1 : 1;
            switch (e)
            {
                case NoteOnEvent note:
                    return new NAudioMidi.NoteOnEvent(time, channel, note.NoteNumber, note.Velocity, 0);
                case NoteOffEvent note:
                    return new NAudioMidi.NoteEvent(time, channel, NAudioMidi.MidiCommandCode.NoteOff, note.NoteNumber, note.Velocity);
                case NoteAftertouchEvent aftertouch:
                    return new NAudioMidi.NoteEvent(time, channel, NAudioMidi.MidiCommandCode.KeyAfterTouch, aftertouch.NoteNumber, aftertouch.AftertouchValue);
                case ControlChangeEvent control:
                    return new NAudioMidi.ControlChangeEvent(time, channel, (NAudioMidi.MidiController)(byte)control.ControlNumber, control.ControlValue);
                case ProgramChangeEvent program:
                    return new NAudioMidi.PatchChangeEvent(time, channel, program.ProgramNumber);
                case ChannelAftertouchEvent aftertouch:
                    return new NAudioMidi.ChannelAfterTouchEvent(time, channel, aftertouch.AftertouchValue);
                case PitchBendEvent pitch:
                    return new NAudioMidi.PitchWheelChangeEvent(time, channel, pitch.PitchValue);
                case SetTempoEvent tempo:
                    return new NAudioMidi.TempoEvent((int)tempo.MicrosecondsPerQuarterNote, time);
                case TimeSignatureEvent signature:
                    int power = 0;
                    while ((1 << power) < signature.Denominator)
                    {
                        power++;
                    }
                    return new NAudioMidi.TimeSignatureEvent(time, signature.Numerator, power, 24, 8);
                case BaseTextEvent text:
                    var type = text is CopyrightNoticeEvent ? NAudioMidi.MetaEventType.Copyright
                        : text is SequenceTrackNameEvent ? NAudioMidi.MetaEventType.SequenceTrackName
                        : text is InstrumentNameEvent ? NAudioMidi.MetaEventType.TrackInstrumentName
                        : text is LyricEvent ? NAudioMidi.MetaEventType.Lyric
                        : text is MarkerEvent ? NAudioMidi.MetaEventType.Marker
                        : text is CuePointEvent ? NAudioMidi.MetaEventType.CuePoint
                        : NAudioMidi.MetaEventType.TextEvent;
                    // Text is always encoded as UTF-8 and Write takes no WritingSettings, whereas
                    // DryWetMidi's Write accepts settings whose TextEncoding defaults to ASCII; a
                    // non-ASCII text written here and read back with the default ASCII reading
                    // encoding does not come back as it was.
                    return new NAudioMidi.TextEvent("", type, time) { Data = Encoding.UTF8.GetBytes(text.Text ?? "") };
                default:
                    // System exclusive events are not written: NAudio can't build them.
                    return null;
            }
        }
    }
}
