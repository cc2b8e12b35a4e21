// Stand-in for Melanchall.DryWetMidi: the Interaction namespace's tempo map (tempo and time
// signature changes at ticks), its manager, and the tick <-> microseconds <-> bars/beats arithmetic
// that TimeConverter does through it.
using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Interaction
{
    /// <summary>
    /// TempoMap keeps its tempo and time signature changes in sorted lists keyed by tick.
    /// Converting ticks to microseconds walks the tempo changes and sums each segment at its own
    /// tempo: at 96 ticks per quarter note and 500000 μs per quarter note, one tick is about
    /// 5208.33 μs, so 96 ticks is 500000 μs. Bar and beat conversion walks the time signature
    /// changes, where a beat is four quarter notes divided by the denominator, in ticks.
    /// TempoMapManager edits its own clone and hands a clone to its save callback, which for a file
    /// removes tempo and time signature events from every track chunk and writes the map's events
    /// into the first one.
    /// </summary>
    public sealed class Tempo
    {
        public static readonly Tempo Default = new Tempo(500000);

        public Tempo(long microsecondsPerQuarterNote)
        {
            if (microsecondsPerQuarterNote <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(microsecondsPerQuarterNote), microsecondsPerQuarterNote, "Tempo must be positive.");
            }
            MicrosecondsPerQuarterNote = microsecondsPerQuarterNote;
        }

        public long MicrosecondsPerQuarterNote { get; }

        public double BeatsPerMinute => 60000000.0 / MicrosecondsPerQuarterNote;

        public static Tempo FromBeatsPerMinute(double beatsPerMinute)
        {
            if (!(beatsPerMinute > 0))
            {
                throw new ArgumentOutOfRangeException(nameof(beatsPerMinute), beatsPerMinute, "Beats per minute must be positive.");
            }
            return new Tempo((long)Math.Round(60000000.0 / beatsPerMinute));
        }

        public override bool Equals(object obj) => (obj as Tempo)?.MicrosecondsPerQuarterNote == MicrosecondsPerQuarterNote;

        public override int GetHashCode() => MicrosecondsPerQuarterNote.GetHashCode();

        public override string ToString() => $"{MicrosecondsPerQuarterNote} μs/quarter note";
    }

    public sealed class TimeSignature
    {
        public static readonly TimeSignature Default = new TimeSignature(4, 4);

        public TimeSignature(int numerator, int denominator)
        {
            if (numerator <= 0 || denominator <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numerator), "Numerator and denominator must be positive.");
            }
            Numerator = numerator;
            Denominator = denominator;
        }

        public int Numerator { get; }

        public int Denominator { get; }

        public override bool Equals(object obj) => obj is TimeSignature other && other.Numerator == Numerator && other.Denominator == Denominator;

        public override int GetHashCode() => Numerator * 1000 + Denominator;

        public override string ToString() => $"{Numerator}/{Denominator}";
    }

    public sealed class ValueChange<TValue>
    {
        internal ValueChange(long time, TValue value)
        {
            Time = time;
            Value = value;
        }

        public long Time { get; }

        public TValue Value { get; }
    }

    public sealed class TempoMap
    {
        public static readonly TempoMap Default = new TempoMap(new TicksPerQuarterNoteTimeDivision());

        internal TempoMap(TimeDivision timeDivision)
        {
            TimeDivision = timeDivision ?? throw new ArgumentNullException(nameof(timeDivision));
        }

        public TimeDivision TimeDivision { get; internal set; }

        internal SortedList<long, Tempo> Tempos { get; } = new SortedList<long, Tempo>();

        internal SortedList<long, TimeSignature> TimeSignatures { get; } = new SortedList<long, TimeSignature>();

        internal long TicksPerQuarterNote => (TimeDivision as TicksPerQuarterNoteTimeDivision)?.TicksPerQuarterNote ?? 96;

        public static TempoMap Create(TimeDivision timeDivision, Tempo tempo = null, TimeSignature timeSignature = null)
        {
            var map = new TempoMap(timeDivision.Clone());
            if (tempo != null)
            {
                map.Tempos[0] = tempo;
            }
            if (timeSignature != null)
            {
                map.TimeSignatures[0] = timeSignature;
            }
            return map;
        }

        public static TempoMap Create(Tempo tempo, TimeSignature timeSignature = null) => Create(new TicksPerQuarterNoteTimeDivision(), tempo, timeSignature);

        public TempoMap Clone()
        {
            var map = new TempoMap(TimeDivision.Clone());
            foreach (var change in Tempos)
            {
                map.Tempos.Add(change.Key, change.Value);
            }
            foreach (var change in TimeSignatures)
            {
                map.TimeSignatures.Add(change.Key, change.Value);
            }
            return map;
        }

        public IEnumerable<ValueChange<Tempo>> GetTempoChanges() => Tempos.Select(c => new ValueChange<Tempo>(c.Key, c.Value)).ToList();

        public IEnumerable<ValueChange<TimeSignature>> GetTimeSignatureChanges() => TimeSignatures.Select(c => new ValueChange<TimeSignature>(c.Key, c.Value)).ToList();

        public Tempo GetTempoAtTime(ITimeSpan time) => ValueAt(Tempos, TimeConverter.ConvertFrom(time, this), Tempo.Default);

        public TimeSignature GetTimeSignatureAtTime(ITimeSpan time) => ValueAt(TimeSignatures, TimeConverter.ConvertFrom(time, this), TimeSignature.Default);

        private static T ValueAt<T>(SortedList<long, T> changes, long time, T defaultValue)
        {
            T value = defaultValue;
            foreach (var change in changes)
            {
                if (change.Key > time)
                {
                    break;
                }
                value = change.Value;
            }
            return value;
        }

        internal long TicksToMicroseconds(long ticks)
        {
            double microseconds = 0;
            long segment_start = 0;
            long tempo = Tempo.Default.MicrosecondsPerQuarterNote;
            foreach (var change in Tempos)
            {
                if (change.Key >= ticks)
                {
                    break;
                }
                microseconds += (change.Key - segment_start) * (double)tempo / TicksPerQuarterNote;
                segment_start = change.Key;
                tempo = change.Value.MicrosecondsPerQuarterNote;
            }
            return (long)Math.Round(microseconds + (ticks - segment_start) * (double)tempo / TicksPerQuarterNote);
        }

        internal long MicrosecondsToTicks(long microseconds)
        {
            double segment_microseconds = 0;
            long segment_start = 0;
            long tempo = Tempo.Default.MicrosecondsPerQuarterNote;
            foreach (var change in Tempos)
            {
                double next = segment_microseconds + (change.Key - segment_start) * (double)tempo / TicksPerQuarterNote;
                if (next > microseconds)
                {
                    break;
                }
                segment_microseconds = next;
                segment_start = change.Key;
                tempo = change.Value.MicrosecondsPerQuarterNote;
            }
            return segment_start + (long)Math.Round((microseconds - segment_microseconds) * TicksPerQuarterNote / tempo);
        }

        // A time signature change that falls inside a bar ends that bar early: the change starts a
        // new bar, so every change lies on a bar boundary.
        internal BarBeatTicksTimeSpan TicksToBarBeatTicks(long ticks)
        {
            long bars = 0;
            long segment_start = 0;
            TimeSignature signature = ValueAt(TimeSignatures, 0, TimeSignature.Default);
            foreach (var change in TimeSignatures)
            {
                if (change.Key <= 0)
                {
                    continue;
                }
                if (change.Key > ticks)
                {
                    break;
                }
                long bar_length = BarLength(signature);
                bars += (change.Key - segment_start + bar_length - 1) / bar_length;
                segment_start = change.Key;
                signature = change.Value;
            }
            long offset = ticks - segment_start;
            long length = BarLength(signature);
            long beat_length = BeatLength(signature);
            long rest = offset % length;
            return new BarBeatTicksTimeSpan(bars + offset / length, rest / beat_length, rest % beat_length);
        }

        internal long BarBeatTicksToTicks(long bars, long beats, long ticks)
        {
            long bars_before = 0;
            long segment_start = 0;
            TimeSignature signature = ValueAt(TimeSignatures, 0, TimeSignature.Default);
            foreach (var change in TimeSignatures)
            {
                if (change.Key <= 0)
                {
                    continue;
                }
                long bar_length = BarLength(signature);
                long segment_bars = (change.Key - segment_start + bar_length - 1) / bar_length;
                if (bars < bars_before + segment_bars)
                {
                    break;
                }
                bars_before += segment_bars;
                segment_start = change.Key;
                signature = change.Value;
            }
            return segment_start + (bars - bars_before) * BarLength(signature) + beats * BeatLength(signature) + ticks;
        }

        private long BeatLength(TimeSignature signature) => Math.Max(1, TicksPerQuarterNote * 4 / signature.Denominator);

        private long BarLength(TimeSignature signature) => BeatLength(signature) * signature.Numerator;
    }

    public sealed class TempoMapManager : IDisposable
    {
        private TempoMap tempo_map_;
        private readonly Action<TempoMap> save_changes_;

        public TempoMapManager() : this(new TicksPerQuarterNoteTimeDivision())
        {
        }

        public TempoMapManager(TimeDivision timeDivision)
        {
            tempo_map_ = new TempoMap(timeDivision.Clone());
        }

        internal TempoMapManager(TempoMap tempoMap, Action<TempoMap> saveChanges)
        {
            tempo_map_ = tempoMap.Clone();
            save_changes_ = saveChanges;
        }

        // A snapshot: later changes made through the manager don't alter a map handed out before.
        public TempoMap TempoMap => tempo_map_.Clone();

        public void SetTempo(long time, Tempo tempo) => tempo_map_.Tempos[CheckTime(time)] = tempo ?? throw new ArgumentNullException(nameof(tempo));

        public void SetTempo(ITimeSpan time, Tempo tempo) => SetTempo(TimeConverter.ConvertFrom(time, tempo_map_), tempo);

        public void SetTimeSignature(long time, TimeSignature timeSignature) => tempo_map_.TimeSignatures[CheckTime(time)] = timeSignature ?? throw new ArgumentNullException(nameof(timeSignature));

        public void SetTimeSignature(ITimeSpan time, TimeSignature timeSignature) => SetTimeSignature(TimeConverter.ConvertFrom(time, tempo_map_), timeSignature);

        // Removes the changes at startTime and after it, up to (not including) endTime.
        public void ClearTempo(long startTime, long endTime = long.MaxValue) => Clear(tempo_map_.Tempos, startTime, endTime);

        public void ClearTimeSignature(long startTime, long endTime = long.MaxValue) => Clear(tempo_map_.TimeSignatures, startTime, endTime);

        public void ReplaceTempoMap(TempoMap tempoMap) => tempo_map_ = tempoMap.Clone();

        public void SaveChanges() => save_changes_?.Invoke(tempo_map_.Clone());

        public void Dispose() => SaveChanges();

        private static long CheckTime(long time)
        {
            if (time < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(time), time, "Time is negative.");
            }
            return time;
        }

        private static void Clear<T>(SortedList<long, T> changes, long startTime, long endTime)
        {
            foreach (long time in changes.Keys.Where(t => t >= startTime && t < endTime).ToList())
            {
                changes.Remove(time);
            }
        }
    }

    public static class TempoMapManagingUtilities
    {
        public static TempoMapManager ManageTempoMap(this MidiFile file) => new TempoMapManager(file.GetTempoMap(), map => file.ReplaceTempoMap(map));

        public static TempoMap GetTempoMap(this MidiFile file)
        {
            var map = new TempoMap(file.TimeDivision.Clone());
            foreach (var timed_event in file.GetTimedEvents())
            {
                if (timed_event.Event is SetTempoEvent tempo && tempo.MicrosecondsPerQuarterNote > 0)
                {
                    map.Tempos[timed_event.Time] = new Tempo(tempo.MicrosecondsPerQuarterNote);
                }
                else if (timed_event.Event is TimeSignatureEvent signature && signature.Numerator > 0 && signature.Denominator > 0)
                {
                    map.TimeSignatures[timed_event.Time] = new TimeSignature(signature.Numerator, signature.Denominator);
                }
            }
            return map;
        }

        public static void ReplaceTempoMap(this MidiFile file, TempoMap tempoMap)
        {
            file.TimeDivision = tempoMap.TimeDivision.Clone();
            if (!file.GetTrackChunks().Any())
            {
                file.Chunks.Add(new TrackChunk());
            }
            bool first = true;
            foreach (var chunk in file.GetTrackChunks())
            {
                var events = chunk.GetTimedEvents().Where(e => e.Event.EventType != MidiEventType.SetTempo && e.Event.EventType != MidiEventType.TimeSignature).ToList();
                if (first)
                {
                    // The tempo map goes to the first track chunk, where a format-1 file keeps it.
                    events.AddRange(tempoMap.Tempos.Select(c => new TimedEvent(new SetTempoEvent(c.Value.MicrosecondsPerQuarterNote), c.Key)));
                    events.AddRange(tempoMap.TimeSignatures.Select(c => new TimedEvent(new TimeSignatureEvent((byte)c.Value.Numerator, (byte)c.Value.Denominator), c.Key)));
                    first = false;
                }
                chunk.SetTimedObjects(events);
            }
        }
    }
}
