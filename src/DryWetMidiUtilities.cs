/*
 * Small helpers over the MIDI library's tempo map: a tick position as elapsed time, value changes
 * as (tick, value) pairs, and a tempo in beats per minute.
 */
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dalroren
{
    public static class DryWetMidiUtilities
    {
        public static TimeSpan MidiTimeToTimeSpan(TempoMap tempo_map, long time)
        {
            return TimeConverter.ConvertTo<MetricTimeSpan>(time, tempo_map);
        }

        public static List<KeyValuePair<long, T>> ToKeyValueList<T>(this IEnumerable<ValueChange<T>> changes)
        {
            return changes.Select(change => new KeyValuePair<long, T>(change.Time, change.Value)).ToList();
        }

        public static double BeatsPerMinute(this Tempo tempo)
        {
            return tempo.BeatsPerMinute;
        }
    }
}
