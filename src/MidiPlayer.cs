/*
 * Plays MIDI events or timed objects through DryWetMidi's Playback and reports note starts and
 * ends to subscribers, tagged with TrackType and TrackID. Each constructor configures the
 * Playback, starts and stops it once, seeks to zero and only then hooks the note callbacks. A
 * negative constructor offset makes Seek and GetCurrentTime work relative to a later point in the
 * events, while a positive one delays the events themselves. Volume is pushed to the
 * SingerTrackOutput, which Dispose turns off and disposes together with the playback.
 */
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Devices;
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace dalroren
{
namespace Player
{


    public class MidiPlayer : IPlayer, IDisposable
    {
        private SingerTrackOutput output_;
        public Playback Player;

        public string TrackID { get; set; }
        public TrackType TrackType { get; set; }


        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static MidiFile CreateMidiFile(string path)
        {
            // Reads leniently: missing or malformed chunks and sizes are ignored or skipped, and
            // out-of-range event parameters are clamped to their limits instead of throwing.
            var settings = new ReadingSettings
            {
                TextEncoding = Encoding.UTF8,
                NoHeaderChunkPolicy = NoHeaderChunkPolicy.Ignore,
                NotEnoughBytesPolicy = NotEnoughBytesPolicy.Ignore,
                InvalidSystemCommonEventParameterValuePolicy = InvalidSystemCommonEventParameterValuePolicy.SnapToLimits,
                InvalidChannelEventParameterValuePolicy = InvalidChannelEventParameterValuePolicy.SnapToLimits,
                InvalidMetaEventParameterValuePolicy = InvalidMetaEventParameterValuePolicy.SnapToLimits,
                UnknownChannelEventPolicy = UnknownChannelEventPolicy.SkipStatusByte,
                UnknownFileFormatPolicy = UnknownFileFormatPolicy.Ignore,
                InvalidChunkSizePolicy = InvalidChunkSizePolicy.Ignore,
                MissedEndOfTrackPolicy = MissedEndOfTrackPolicy.Ignore,
                UnknownChunkIdPolicy = UnknownChunkIdPolicy.Skip,
                ExtraTrackChunkPolicy = ExtraTrackChunkPolicy.Skip,             // For the Bug that cannot playback Uta-Format files
                UnexpectedTrackChunksCountPolicy = UnexpectedTrackChunksCountPolicy.Ignore
            };

            return MidiFile.Read(path, settings);
        }

        /// <summary>
        /// Setting Volume applies it to the output at once; device errors are logged, not thrown.
        /// </summary>
        public StereoVolume Volume
        {
            get { return volume_; }
            set
            {
                volume_ = value;
                UpdateDeviceVolume();
            }
        }
        private StereoVolume volume_ = StereoVolume.Max;



        // To support seeking past the beginning of a midi-event section, we use offset
        private TimeSpan Offset = TimeSpan.Zero;
        //======================= Constructor =======================
        public MidiPlayer(IEnumerable<MidiEvent> events, TempoMap tempoMap)
        {
            // This constructor creates its own output and leaves Offset at zero.
            output_ = new SingerTrackOutput();

            this.Player = PlaybackUtilities.GetPlayback(events, tempoMap, output_);
            // Tracking program, pitch and control values lets the playback restore them when it
            // moves to a new time, and InterruptNotesOnStop ends sounding notes when playback
            // stops.
            this.Player.TrackProgram = true;
            this.Player.TrackPitchValue = true;
            this.Player.TrackControlValue = true;
            this.Player.InterruptNotesOnStop = true;

            this.Player.Start();        // call this first to prepare the playback 
            this.Player.Stop();         
            Seek(TimeSpan.Zero);

            Player.NotesPlaybackStarted += OnNotesPlaybackStarted;
            Player.NotesPlaybackFinished += OnNotesPlaybackFinished;
        }


        public MidiPlayer(IEnumerable<ITimedObject> timed_objects, TempoMap tempo_map, TimeSpan offset, SingerTrackOutput output)
        {
            IEnumerable<ITimedObject> time = timed_objects;

            Playback playback;

            // Handle offset
            if (offset > TimeSpan.Zero)
            {
                // For a positive offset, e.g. 3 s, the time is converted through the tempo map
                // into MIDI ticks, each object's Time is moved later by that many ticks, and the
                // tempo map is passed through InsertSlice with that length; Offset stays zero.
                var midi_offset = (MidiTimeSpan)TimeConverter.ConvertTo((MetricTimeSpan)offset, TimeSpanType.Midi, tempo_map);
                time = timed_objects.Select(e => { e.Time += midi_offset.TimeSpan; return e; });

                bool inserted = false;
                tempo_map = InsertSliceUtilities.InsertSlice(tempo_map, 1, midi_offset.TimeSpan, out inserted);
            }
            else Offset = -offset;

            // For zero or negative offsets nothing is shifted; e.g. -2 s sets Offset to 2 s, so
            // Seek(0) moves to 2 s into the events and GetCurrentTime reports 0 there.
            playback = new Playback(time, tempo_map);
            if (playback != null)
            {
                output_ = output;

                Player = playback;
                Player.TrackProgram = true;
                Player.TrackPitchValue = true;
                Player.TrackControlValue = true;
                Player.InterruptNotesOnStop = true;           // important for Pause
                Player.OutputDevice = output_;

                Player.Start();        // call this first to prepare the playback 
                Player.Stop();
                // Because Offset is already set, this positions a negative-offset player at its
                // offset rather than at the start of the events.
                Seek(TimeSpan.Zero);

                // Use playback event callback
                Player.NotesPlaybackStarted += OnNotesPlaybackStarted;
                Player.NotesPlaybackFinished += OnNotesPlaybackFinished;
            }
        }

        public void Dispose()
        {
            // The playback is stopped and disposed before the output, so notes are turned off on a
            // device that is still alive; both references are then cleared and later calls do
            // nothing.
            Player?.Stop();
            Player?.Dispose();
            Player = null;

            output_?.TurnAllNotesOff();
            output_?.Dispose();

            output_ = null;
        }

        public void Pause()
        {
            if (Player != null)
            {
                // Pause and Stop do the same thing: the position is kept, and Play continues from
                // it.
                Player.Stop();
                output_?.TurnAllNotesOff();
            }
        }

        public void Stop()
        {
            if (Player != null)
            {
                Player.Stop();
                output_?.TurnAllNotesOff();
            }
        }
        public void Play()
        {
            if (Player != null)
            {
                Player.Start();
            }
        }
        public void Seek(TimeSpan time)
        {
            if (Player == null) return;
            Player.MoveToTime(new MetricTimeSpan(time + Offset));
        }


        public TimeSpan GetCurrentTime()
        {
            if (Player == null) return TimeSpan.Zero;
            // Converts the playback clock to metric time and removes Offset; e.g. playback at 5 s
            // with Offset 2 s reports 3 s.
            return (TimeSpan)(MetricTimeSpan)Player.GetCurrentTime(TimeSpanType.Metric) - Offset;
        }

        public TimeSpan GetTotalTime()
        {
            if (Player == null) return TimeSpan.Zero;
            // Returns the full playback duration with no Offset subtracted.
            return (TimeSpan)(MetricTimeSpan)Player.GetDuration(TimeSpanType.Metric);
        }


        private void UpdateDeviceVolume()
        {
            if (output_ != null)
            {
                try
                {
                    output_.Volume = volume_;
                }
                catch (System.Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// on is true when the notes begin and false when they end.
        /// </summary>
        public delegate void OnMidiEvent(TrackType type, string tid, System.Collections.Generic.IEnumerable<Melanchall.DryWetMidi.Interaction.Note> notes, bool on);

        public event OnMidiEvent OnMidiEventSended;


        public void OnNotesPlaybackStarted(object sender, NotesEventArgs e)
        {
            OnMidiEventSended?.Invoke(TrackType, TrackID, e.Notes, true);
        }
        public void OnNotesPlaybackFinished(object sender, NotesEventArgs e)
        {
            OnMidiEventSended?.Invoke(TrackType, TrackID, e.Notes, false);
        }
    }
}
}
