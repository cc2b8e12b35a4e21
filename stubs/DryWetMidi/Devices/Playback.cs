// Stand-in for Melanchall.DryWetMidi: the Devices namespace's Playback. It orders its objects'
// events in metric time through the tempo map and, as its clock ticks, hands the due events to
// its output device; it reports notes starting and finishing, and moves to a time on request.
using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;

namespace Melanchall.DryWetMidi.Devices
{
    /// <summary>
    /// Playback flattens its objects once into events sorted by tick, with a parallel list of their
    /// microsecond times, and keeps a cursor into them. On each 10 ms clock tick it sends every
    /// event whose time has come and updates the set of sounding notes. The lock guards the cursor
    /// and that set, and the note, Stopped and Finished events are raised after the lock is
    /// released, on the clock's timer thread.
    /// </summary>
    public sealed class NotesEventArgs : EventArgs
    {
        public NotesEventArgs(params Note[] notes)
        {
            Notes = notes;
        }

        public IEnumerable<Note> Notes { get; }
    }

    public sealed class Playback : IDisposable
    {
        private readonly object lock_ = new object();
        private readonly TempoMap tempo_map_;
        private readonly List<TimedEvent> events_;
        private readonly List<long> times_;
        private readonly MidiClock clock_ = new MidiClock(false, new HighPrecisionTickGenerator(), TimeSpan.FromMilliseconds(10));
        private readonly HashSet<Note> playing_notes_ = new HashSet<Note>();
        private int index_;

        public Playback(IEnumerable<ITimedObject> timedObjects, TempoMap tempoMap, IOutputDevice outputDevice = null)
        {
            tempo_map_ = tempoMap?.Clone() ?? throw new ArgumentNullException(nameof(tempoMap));
            events_ = TimedEventsManagingUtilities.Flatten(timedObjects);
            times_ = events_.Select(e => tempo_map_.TicksToMicroseconds(e.Time)).ToList();
            OutputDevice = outputDevice;
            clock_.Ticked += (sender, args) => OnTick();
        }

        public event EventHandler Started;

        public event EventHandler Stopped;

        public event EventHandler Finished;

        public event EventHandler<NotesEventArgs> NotesPlaybackStarted;

        public event EventHandler<NotesEventArgs> NotesPlaybackFinished;

        public IOutputDevice OutputDevice { get; set; }

        public bool TrackProgram { get; set; }

        public bool TrackPitchValue { get; set; }

        public bool TrackControlValue { get; set; }

        public bool InterruptNotesOnStop { get; set; }

        public bool IsRunning => clock_.IsRunning;

        public ITimeSpan GetDuration(TimeSpanType durationType) => TimeConverter.ConvertTo(events_.Count > 0 ? events_[events_.Count - 1].Time : 0, durationType, tempo_map_);

        public TTimeSpan GetDuration<TTimeSpan>() where TTimeSpan : ITimeSpan => (TTimeSpan)GetDuration(TimeConverter.TypeOf<TTimeSpan>());

        public ITimeSpan GetCurrentTime(TimeSpanType timeType) => TimeConverter.ConvertTo(new MetricTimeSpan(clock_.CurrentTime), timeType, tempo_map_);

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            OutputDevice?.PrepareForEventsSending();
            clock_.Start();
            Started?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }
            clock_.Stop();
            Note[] interrupted = InterruptNotesOnStop ? InterruptNotes() : new Note[0];
            RaiseNotes(NotesPlaybackFinished, interrupted);
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public void MoveToTime(ITimeSpan time)
        {
            Note[] interrupted;
            lock (lock_)
            {
                interrupted = InterruptNotes();
                var metric_time = time as MetricTimeSpan ?? (MetricTimeSpan)TimeConverter.ConvertTo(time, TimeSpanType.Metric, tempo_map_);
                long microseconds = Math.Max(0, metric_time.TotalMicroseconds);
                clock_.SetCurrentTime(new MetricTimeSpan(microseconds));
                index_ = times_.FindIndex(t => t >= microseconds);
                if (index_ < 0)
                {
                    index_ = events_.Count;
                }
                SendTrackedValues();
            }
            RaiseNotes(NotesPlaybackFinished, interrupted);
        }

        public void Dispose()
        {
            Stop();
            clock_.Dispose();
        }

        private void OnTick()
        {
            var started = new List<Note>();
            var finished = new List<Note>();
            bool at_end;
            lock (lock_)
            {
                long now = ((MetricTimeSpan)clock_.CurrentTime).TotalMicroseconds;
                for (; index_ < events_.Count && times_[index_] <= now; index_++)
                {
                    var timed_event = events_[index_];
                    Send(timed_event.Event);
                    var note = timed_event.Note;
                    if (note != null && TimedEventsManagingUtilities.IsNoteOff(timed_event.Event))
                    {
                        playing_notes_.Remove(note);
                        finished.Add(note);
                    }
                    else if (note != null)
                    {
                        playing_notes_.Add(note);
                        started.Add(note);
                    }
                }
                at_end = index_ >= events_.Count && IsRunning;
                if (at_end)
                {
                    clock_.Stop();
                }
            }
            RaiseNotes(NotesPlaybackStarted, started.ToArray());
            RaiseNotes(NotesPlaybackFinished, finished.ToArray());
            if (at_end)
            {
                Stopped?.Invoke(this, EventArgs.Empty);
                Finished?.Invoke(this, EventArgs.Empty);
            }
        }

        private Note[] InterruptNotes()
        {
            lock (lock_)
            {
                var notes = playing_notes_.ToArray();
                foreach (var note in notes)
                {
                    Send(note.NoteOff.Event);
                }
                playing_notes_.Clear();
                return notes;
            }
        }

        // Sends the last program, pitch bend and controller values set before the current
        // position, so playing from there sounds as it would have from the start.
        private void SendTrackedValues()
        {
            var last_values = new Dictionary<(Type, int, int), MidiEvent>();
            foreach (var midi_event in events_.Take(index_).Select(e => e.Event).OfType<ChannelEvent>())
            {
                if ((TrackProgram && midi_event is ProgramChangeEvent) || (TrackPitchValue && midi_event is PitchBendEvent))
                {
                    last_values[(midi_event.GetType(), midi_event.Channel, 0)] = midi_event;
                }
                else if (TrackControlValue && midi_event is ControlChangeEvent control)
                {
                    last_values[(midi_event.GetType(), midi_event.Channel, control.ControlNumber)] = midi_event;
                }
            }
            foreach (var midi_event in last_values.Values)
            {
                Send(midi_event);
            }
        }

        private void Send(MidiEvent midiEvent) => OutputDevice?.SendEvent(midiEvent);

        private void RaiseNotes(EventHandler<NotesEventArgs> handler, Note[] notes)
        {
            if (notes.Length > 0)
            {
                handler?.Invoke(this, new NotesEventArgs(notes));
            }
        }
    }

    public static class PlaybackUtilities
    {
        public static Playback GetPlayback(this IEnumerable<MidiEvent> events, TempoMap tempoMap, IOutputDevice outputDevice = null)
        {
            return new Playback(WithNotes(events.ToTimedEvents()), tempoMap, outputDevice);
        }

        public static Playback GetPlayback(this MidiFile file, IOutputDevice outputDevice = null)
        {
            return new Playback(WithNotes(file.GetTimedEvents()), file.GetTempoMap(), outputDevice);
        }

        // Pairs the note events into notes, so that the playback reports them.
        private static IEnumerable<ITimedObject> WithNotes(IEnumerable<TimedEvent> events)
        {
            var notes = TimedEventsManagingUtilities.SplitNotes(events, out var other_events);
            return other_events.Concat<ITimedObject>(notes);
        }
    }
}
