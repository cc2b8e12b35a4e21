// Stand-in for Melanchall.DryWetMidi: the Interaction namespace's time spans (ticks, metric time,
// bars/beats/ticks) and TimeConverter, which converts between them through a tempo map.
using System;

namespace Melanchall.DryWetMidi.Interaction
{
    /// <summary>
    /// ITimeSpan declares no members here, unlike the library's ITimeSpan, which declares
    /// arithmetic such as Add and Subtract, so these values cannot be combined or compared through
    /// the interface.
    /// </summary>
    public interface ITimeSpan
    {
    }

    /// <summary>
    /// Only three kinds exist here, while the library's enum also has Musical and BarBeatFraction,
    /// so the numeric values of these members differ from the library's.
    /// </summary>
    public enum TimeSpanType
    {
        Midi,
        Metric,
        BarBeatTicks
    }

    public sealed class MidiTimeSpan : ITimeSpan
    {
        public MidiTimeSpan(long timeSpan = 0)
        {
            TimeSpan = timeSpan;
        }

        public long TimeSpan { get; }

        public override bool Equals(object obj) => (obj as MidiTimeSpan)?.TimeSpan == TimeSpan;

        public override int GetHashCode() => TimeSpan.GetHashCode();

        public override string ToString() => TimeSpan.ToString();
    }

    public sealed class MetricTimeSpan : ITimeSpan
    {
        public MetricTimeSpan(long totalMicroseconds = 0)
        {
            TotalMicroseconds = totalMicroseconds;
        }

        public MetricTimeSpan(TimeSpan timeSpan) : this(timeSpan.Ticks / (TimeSpan.TicksPerMillisecond / 1000))
        {
        }

        public long TotalMicroseconds { get; }

        public static implicit operator TimeSpan(MetricTimeSpan timeSpan) => TimeSpan.FromTicks(timeSpan.TotalMicroseconds * (TimeSpan.TicksPerMillisecond / 1000));

        public static implicit operator MetricTimeSpan(TimeSpan timeSpan) => new MetricTimeSpan(timeSpan);

        public override bool Equals(object obj) => (obj as MetricTimeSpan)?.TotalMicroseconds == TotalMicroseconds;

        public override int GetHashCode() => TotalMicroseconds.GetHashCode();

        public override string ToString() => ((TimeSpan)this).ToString();
    }

    public sealed class BarBeatTicksTimeSpan : ITimeSpan
    {
        public BarBeatTicksTimeSpan(long bars = 0, long beats = 0, long ticks = 0)
        {
            Bars = bars;
            Beats = beats;
            Ticks = ticks;
        }

        public long Bars { get; }

        public long Beats { get; }

        public long Ticks { get; }

        public override bool Equals(object obj) => obj is BarBeatTicksTimeSpan other && other.Bars == Bars && other.Beats == Beats && other.Ticks == Ticks;

        public override int GetHashCode() => (Bars, Beats, Ticks).GetHashCode();

        public override string ToString() => $"{Bars}.{Beats}.{Ticks}";
    }

    public static class TimeConverter
    {
        public static TTimeSpan ConvertTo<TTimeSpan>(long time, TempoMap tempoMap) where TTimeSpan : ITimeSpan => (TTimeSpan)ConvertTo(time, TypeOf<TTimeSpan>(), tempoMap);

        public static TTimeSpan ConvertTo<TTimeSpan>(this ITimeSpan time, TempoMap tempoMap) where TTimeSpan : ITimeSpan => (TTimeSpan)ConvertTo(time, TypeOf<TTimeSpan>(), tempoMap);

        public static ITimeSpan ConvertTo(ITimeSpan time, TimeSpanType timeSpanType, TempoMap tempoMap) => ConvertTo(ConvertFrom(time, tempoMap), timeSpanType, tempoMap);

        public static ITimeSpan ConvertTo(long time, TimeSpanType timeSpanType, TempoMap tempoMap)
        {
            if (tempoMap == null)
            {
                throw new ArgumentNullException(nameof(tempoMap));
            }
            switch (timeSpanType)
            {
                case TimeSpanType.Midi:
                    return new MidiTimeSpan(time);
                case TimeSpanType.Metric:
                    return new MetricTimeSpan(tempoMap.TicksToMicroseconds(time));
                default:
                    return tempoMap.TicksToBarBeatTicks(time);
            }
        }

        // Returns the time in ticks.
        public static long ConvertFrom(ITimeSpan time, TempoMap tempoMap)
        {
            if (tempoMap == null)
            {
                throw new ArgumentNullException(nameof(tempoMap));
            }
            // A null time falls to the default case and throws ArgumentException, where the
            // library throws ArgumentNullException.
            switch (time)
            {
                case MidiTimeSpan midi:
                    return midi.TimeSpan;
                case MetricTimeSpan metric:
                    return tempoMap.MicrosecondsToTicks(metric.TotalMicroseconds);
                case BarBeatTicksTimeSpan bar_beat_ticks:
                    return tempoMap.BarBeatTicksToTicks(bar_beat_ticks.Bars, bar_beat_ticks.Beats, bar_beat_ticks.Ticks);
                default:
                    throw new ArgumentException("Unknown time span.", nameof(time));
            }
        }

        internal static TimeSpanType TypeOf<TTimeSpan>()
        {
            if (typeof(TTimeSpan) == typeof(MidiTimeSpan))
            {
                return TimeSpanType.Midi;
            }
            if (typeof(TTimeSpan) == typeof(MetricTimeSpan))
            {
                return TimeSpanType.Metric;
            }
            if (typeof(TTimeSpan) == typeof(BarBeatTicksTimeSpan))
            {
                return TimeSpanType.BarBeatTicks;
            }
            throw new NotSupportedException($"Time span type {typeof(TTimeSpan).Name} is not supported.");
        }
    }
}
