// Stand-in for Melanchall.DryWetMidi: the Interaction namespace's timed objects (timed events and
// notes at absolute ticks), built from a track chunk's delta-timed events and written back to it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Interaction
{
    /// <summary>
    /// Timed events get their absolute ticks by summing each event's delta time, and SplitNotes
    /// builds notes by pairing note-ons with note-offs. The managers work on these copies until
    /// SaveChanges, which turns notes back into events, sorts them by tick and rewrites the whole
    /// events collection from cloned events with fresh delta times, so a manager's edits reach the
    /// collection only at that point.
    /// </summary>
    public interface ITimedObject
    {
        long Time { get; set; }
    }

    public interface ILengthedObject : ITimedObject
    {
        long Length { get; set; }
    }

    public sealed class TimedEvent : ITimedObject
    {
        public TimedEvent(MidiEvent midiEvent) : this(midiEvent, 0)
        {
        }

        public TimedEvent(MidiEvent midiEvent, long time)
        {
            Event = midiEvent ?? throw new ArgumentNullException(nameof(midiEvent));
            Time = time;
        }

        public MidiEvent Event { get; }

        public long Time { get; set; }

        // The note whose start or end this event is, when it was made from a note.
        internal Note Note { get; set; }

        public override string ToString() => $"{Event} at {Time}";
    }

    public sealed class Note : ILengthedObject
    {
        public Note(SevenBitNumber noteNumber) : this(noteNumber, 0, 0)
        {
        }

        public Note(SevenBitNumber noteNumber, long length) : this(noteNumber, length, 0)
        {
        }

        public Note(SevenBitNumber noteNumber, long length, long time)
        {
            NoteNumber = noteNumber;
            Length = length;
            Time = time;
        }

        public long Time { get; set; }

        public long Length { get; set; }

        public long EndTime => Time + Length;

        public SevenBitNumber NoteNumber { get; set; }

        public FourBitNumber Channel { get; set; }

        public SevenBitNumber Velocity { get; set; } = (SevenBitNumber)100;

        public SevenBitNumber OffVelocity { get; set; }

        internal TimedEvent NoteOn => new TimedEvent(new NoteOnEvent(NoteNumber, Velocity) { Channel = Channel }, Time) { Note = this };

        internal TimedEvent NoteOff => new TimedEvent(new NoteOffEvent(NoteNumber, OffVelocity) { Channel = Channel }, EndTime) { Note = this };

        public override string ToString() => $"Note {NoteNumber} at {Time}, length {Length}";
    }

    public sealed class NotesCollection : Collection<Note>
    {
        internal NotesCollection(IList<Note> notes) : base(notes)
        {
        }

        public void Add(IEnumerable<Note> notes)
        {
            foreach (var note in notes.ToList())
            {
                Add(note);
            }
        }
    }

    public sealed class TimedEventsCollection : Collection<TimedEvent>
    {
        internal TimedEventsCollection(IList<TimedEvent> events) : base(events)
        {
        }

        public void Add(IEnumerable<TimedEvent> events)
        {
            foreach (var timed_event in events.ToList())
            {
                Add(timed_event);
            }
        }

        public void AddEvent(MidiEvent midiEvent, long time) => Add(new TimedEvent(midiEvent, time));
    }

    // Notes of an events collection; SaveChanges (or Dispose) writes them back with the other events.
    public sealed class NotesManager : IDisposable
    {
        private readonly EventsCollection events_;
        private readonly List<TimedEvent> other_events_;

        public NotesManager(EventsCollection events)
        {
            events_ = events;
            Notes = new NotesCollection(TimedEventsManagingUtilities.SplitNotes(events.ToTimedEvents(), out other_events_));
        }

        public NotesCollection Notes { get; }

        public void SaveChanges() => events_.SetTimedObjects(other_events_.Concat<ITimedObject>(Notes));

        public void Dispose() => SaveChanges();
    }

    public sealed class TimedEventsManager : IDisposable
    {
        private readonly EventsCollection events_;

        public TimedEventsManager(EventsCollection events)
        {
            events_ = events;
            Events = new TimedEventsCollection(events.ToTimedEvents());
        }

        public TimedEventsCollection Events { get; }

        public void SaveChanges() => events_.SetTimedObjects(Events);

        public void Dispose() => SaveChanges();
    }

    public static class NotesManagingUtilities
    {
        public static NotesManager ManageNotes(this TrackChunk trackChunk) => new NotesManager(trackChunk.Events);

        public static IEnumerable<Note> GetNotes(this TrackChunk trackChunk) => TimedEventsManagingUtilities.SplitNotes(trackChunk.Events.ToTimedEvents(), out _);

        public static IEnumerable<Note> GetNotes(this MidiFile file) => file.GetTrackChunks().SelectMany(c => c.GetNotes()).OrderBy(n => n.Time).ToList();
    }

    public static class TimedEventsManagingUtilities
    {
        public static TimedEventsManager ManageTimedEvents(this TrackChunk trackChunk) => new TimedEventsManager(trackChunk.Events);

        public static IEnumerable<TimedEvent> GetTimedEvents(this TrackChunk trackChunk) => trackChunk.Events.ToTimedEvents();

        public static IEnumerable<TimedEvent> GetTimedEvents(this MidiFile file) => file.GetTrackChunks().SelectMany(c => c.GetTimedEvents()).OrderBy(e => e.Time).ToList();

        public static TrackChunk ToTrackChunk(this IEnumerable<ITimedObject> timedObjects)
        {
            var chunk = new TrackChunk();
            chunk.Events.SetTimedObjects(timedObjects);
            return chunk;
        }

        internal static List<TimedEvent> ToTimedEvents(this IEnumerable<MidiEvent> events)
        {
            long time = 0;
            var timed_events = new List<TimedEvent>();
            foreach (var midi_event in events)
            {
                time += midi_event.DeltaTime;
                timed_events.Add(new TimedEvent(midi_event, time));
            }
            return timed_events;
        }

        // Notes become their note-on and note-off events; at one time note-offs go first, so a
        // note ending where the next one of the same key starts doesn't cut it.
        internal static List<TimedEvent> Flatten(IEnumerable<ITimedObject> timedObjects)
        {
            var timed_events = new List<TimedEvent>();
            foreach (var timed_object in timedObjects)
            {
                if (timed_object is Note note)
                {
                    timed_events.Add(note.NoteOn);
                    timed_events.Add(note.NoteOff);
                }
                else if (timed_object is TimedEvent timed_event)
                {
                    timed_events.Add(timed_event);
                }
            }
            return timed_events.OrderBy(e => e.Time).ThenBy(e => IsNoteOff(e.Event) ? 0 : 1).ToList();
        }

        internal static void SetTimedObjects(this TrackChunk trackChunk, IEnumerable<ITimedObject> timedObjects) => trackChunk.Events.SetTimedObjects(timedObjects);

        internal static void SetTimedObjects(this EventsCollection events, IEnumerable<ITimedObject> timedObjects)
        {
            var timed_events = Flatten(timedObjects);
            events.Clear();
            long time = 0;
            foreach (var timed_event in timed_events)
            {
                var midi_event = timed_event.Event.Clone();
                midi_event.DeltaTime = timed_event.Time - time;
                time = timed_event.Time;
                events.Add(midi_event);
            }
        }

        internal static bool IsNoteOff(MidiEvent midiEvent) => midiEvent is NoteOffEvent || (midiEvent is NoteOnEvent on && on.Velocity == 0);

        // Pairs each note-on with the first following note-off of its channel and key; events
        // that make no note (unpaired ones included) are handed back in otherEvents.
        internal static List<Note> SplitNotes(IEnumerable<TimedEvent> timedEvents, out List<TimedEvent> otherEvents)
        {
            var notes = new List<Note>();
            var open = new Dictionary<int, Queue<(Note, TimedEvent)>>();
            var others = new List<TimedEvent>();
            foreach (var timed_event in timedEvents)
            {
                var note_event = timed_event.Event as NoteEvent;
                int key = note_event == null ? 0 : note_event.Channel * 128 + note_event.NoteNumber;
                if (note_event is NoteOnEvent && !IsNoteOff(note_event))
                {
                    var note = new Note(note_event.NoteNumber, 0, timed_event.Time) { Channel = note_event.Channel, Velocity = note_event.Velocity };
                    if (!open.TryGetValue(key, out var queue))
                    {
                        open[key] = queue = new Queue<(Note, TimedEvent)>();
                    }
                    queue.Enqueue((note, timed_event));
                    notes.Add(note);
                }
                else if (note_event != null && open.TryGetValue(key, out var queue) && queue.Count > 0)
                {
                    var note = queue.Dequeue().Item1;
                    note.Length = timed_event.Time - note.Time;
                    note.OffVelocity = note_event is NoteOffEvent ? note_event.Velocity : SevenBitNumber.MinValue;
                }
                else
                {
                    others.Add(timed_event);
                }
            }
            foreach (var (note, timed_event) in open.Values.SelectMany(q => q))
            {
                notes.Remove(note);
                others.Add(timed_event);
            }
            otherEvents = others.OrderBy(e => e.Time).ToList();
            return notes;
        }
    }
}
