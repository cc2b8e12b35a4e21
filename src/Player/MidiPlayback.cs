/*
 * The one place the editor makes MIDI sound: it sounds single notes while editing, opens the
 * players of singer tracks (played as piano), of the MIDI tracks and of MIDI accompaniments,
 * writes tracks to a .mid file, and passes on the notes its players start and finish.
 */
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalroren.Player
{
    public class MidiPlayback
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One shared instance, reached through Get; the private constructor keeps any other from
        /// being made.
        /// </summary>
        private static readonly MidiPlayback _instance = new MidiPlayback();

        public static MidiPlayback Get()
        {
            return _instance;
        }

        private MidiPlayback()
        {
        }

        /// <summary>
        /// Re-raises the note events of every player that Open created, so a listener subscribes
        /// once here instead of on each player.
        /// </summary>
        public event MidiPlayer.OnMidiEvent OnMidiEventSended;

        /// <summary>
        /// 试听一个音符：选好音色后按下，持续duration后松开
        /// </summary>
        public void PlayTrack(byte channel, int bank, byte program, int track, TimeSpan duration, byte velocity)
        {
            var midi_channel = (FourBitNumber)channel;
            var note_number = (SevenBitNumber)BeatItem.TrackToMidiNoteNumber(track);
            var output = MIDIOutput.Get();
            // Bank and program go out before the note so it sounds with the chosen instrument; for
            // example, bank 130 sends MSB 1 and LSB 2.
            foreach (var midi_event in ProgramEvents(midi_channel, bank, program))
            {
                output.SendEvent(midi_event);
            }
            output.SendEvent(new NoteOnEvent(note_number, (SevenBitNumber)velocity) { Channel = midi_channel });
            // The method returns at once. The note-off follows on a timer thread after duration
            // and goes straight to MIDIOutput, not through a player's output.
            Task.Delay(duration).ContinueWith(t => output.SendEvent(new NoteOffEvent(note_number, SevenBitNumber.MinValue) { Channel = midi_channel }));
        }

        public MidiPlayer OpenSingerTrack(FourBitNumber channel, List<BeatItem> items, TempoMap tempo_map, string track_id)
        {
            // Singer tracks always play on bank 0, program 0, set at time 0 ahead of their notes.
            var timed_objects = ProgramEvents(channel, 0, 0).Select(e => (ITimedObject)new TimedEvent(e, 0)).Concat(NoteObjects(items, channel));
            return Open(timed_objects, tempo_map, TimeSpan.Zero, TrackType.Singer, track_id);
        }

        public MidiPlayer OpenMIDITracks(MIDITrackList tracks, TempoMap tempo_map, string player_id)
        {
            // The tracks share one player, so each track's volume and mute are applied to its own
            // notes here, as SingerTrackOutput applies a player's; a note they silence keeps its time
            // with velocity 0, which the output never starts.
            var timed_objects = tracks.SelectMany(track => TrackObjects(track, (FourBitNumber)track.Channel)
                .Select(o => { if (o is Note note) note.Velocity = (SevenBitNumber)SingerTrackOutput.Velocity(note.Velocity, track.MasterVolume); return o; })).ToList();
            // The velocity is changed on the Note objects that NoteObjects builds, not on the
            // BeatItems. The player's own output then scales it again by its Volume.
            return Open(timed_objects, tempo_map, TimeSpan.Zero, TrackType.MIDI, player_id);
        }

        public MidiPlayer OpenAccompaniment(string path, TimeSpan offset, string track_id)
        {
            try
            {
                MidiFile midi_file = MidiPlayer.CreateMidiFile(path);
                // Note events are dropped from the timed events and taken again as Note objects,
                // so no note is played twice. Every other event is kept as it is.
                var timed_objects = midi_file.GetTimedEvents().Where(e => !(e.Event is NoteEvent)).Cast<ITimedObject>().Concat(midi_file.GetNotes()).ToList();
                return Open(timed_objects, midi_file.GetTempoMap(), offset, TrackType.Accompaniment, track_id);
            }
            catch (Exception e)
            {
                Logger.Error(e, "打开MIDI伴奏失败：" + path);
                return null;
            }
        }

        /// <summary>
        /// 导出音轨到MIDI文件：第一轨为速度表，之后每个音轨一轨；人声音轨依次占用通道，MIDI音轨用自己的通道
        /// </summary>
        public static bool ExportTracksToFile(IEnumerable<BeatItemsTrack> tracks, TempoMap tempo_map, TimeDivision time_division, string path)
        {
            try
            {
                // The empty first chunk receives the tempo map below, and each track is added
                // after it as one chunk.
                var midi_file = new MidiFile(new TrackChunk());
                byte channel_number = 0;
                foreach (var track in tracks)
                {
                    // Only non-MIDI tracks advance the counter. For example, singer, MIDI on
                    // channel 9, singer gives channels 0, 9, 1, and a seventeenth singer track
                    // returns to channel 0.
                    var channel = track is MIDITrack midi_track ? (FourBitNumber)midi_track.Channel : (FourBitNumber)(byte)(channel_number++ % 16);
                    midi_file.Chunks.Add(TrackObjects(track, channel).ToTrackChunk());
                }
                midi_file.ReplaceTempoMap(tempo_map);
                // Item times are raw ticks, so this division decides how long a tick lasts in the
                // file.
                midi_file.TimeDivision = time_division;
                // The true argument overwrites any file already at path; any failure here is
                // logged and reported as false.
                midi_file.Write(path, true);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "导出MIDI文件失败：" + path);
                return false;
            }
        }

        private MidiPlayer Open(IEnumerable<ITimedObject> timed_objects, TempoMap tempo_map, TimeSpan offset, TrackType type, string track_id)
        {
            try
            {
                // Each player gets its own output, so turning one player's notes off releases only
                // the notes that player started.
                var player = new MidiPlayer(timed_objects, tempo_map, offset, new SingerTrackOutput())
                {
                    TrackType = type,
                    TrackID = track_id
                };
                // The lambda reads OnMidiEventSended on each event, so listeners added after the
                // player was opened still receive its events.
                player.OnMidiEventSended += (track_type, id, notes, on) => OnMidiEventSended?.Invoke(track_type, id, notes, on);
                return player;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        // Bank select (MSB, LSB) and program change at the start of a channel.
        private static IEnumerable<MidiEvent> ProgramEvents(FourBitNumber channel, int bank, byte program)
        {
            yield return new ControlChangeEvent((SevenBitNumber)(byte)0, (SevenBitNumber)(byte)((bank >> 7) & 0x7F)) { Channel = channel };
            yield return new ControlChangeEvent((SevenBitNumber)(byte)32, (SevenBitNumber)(byte)(bank & 0x7F)) { Channel = channel };
            yield return new ProgramChangeEvent((SevenBitNumber)program) { Channel = channel };
        }

        // A track's name, its instrument and controller curves (MIDI tracks), its notes and their lyrics.
        private static IEnumerable<ITimedObject> TrackObjects(BeatItemsTrack track, FourBitNumber channel)
        {
            // The name and instrument events sit at tick 0. A track that is not a MIDITrack falls
            // back to bank 0, program 0.
            var timed_objects = new List<ITimedObject> { new TimedEvent(new SequenceTrackNameEvent(track.Name), 0) };
            var midi_track = track as MIDITrack;
            timed_objects.AddRange(ProgramEvents(channel, midi_track?.Bank ?? 0, midi_track?.Program ?? 0).Select(e => new TimedEvent(e, 0)));
            if (midi_track?.ControlMap != null)
            {
                foreach (var control in midi_track.ControlMap)
                {
                    // Each map key is a controller number; its curve becomes one control change
                    // per item, at that item's time.
                    timed_objects.AddRange(control.Value.ToControlItems().Select(item => new TimedEvent(new ControlChangeEvent((SevenBitNumber)control.Key, item.Value) { Channel = channel }, item.Time)));
                }
            }
            // Items with an empty or null lyric give no lyric event, and a lyric sits at its
            // note's start tick.
            timed_objects.AddRange(track.Items.Where(item => !string.IsNullOrEmpty(item.Lyric)).Select(item => new TimedEvent(new LyricEvent(item.Lyric), item.StartTick)));
            timed_objects.AddRange(NoteObjects(track.Items, channel));
            return timed_objects;
        }

        private static IEnumerable<ITimedObject> NoteObjects(IEnumerable<BeatItem> items, FourBitNumber channel)
        {
            // TrackToMidiNoteNumber turns the item's row into the note number; its start and
            // duration stay in ticks.
            return items.Select(item => new Note((SevenBitNumber)BeatItem.TrackToMidiNoteNumber(item.Track), item.Duration, item.StartTick)
            {
                Channel = channel,
                Velocity = (SevenBitNumber)item.Velocity
            }).ToList();
        }
    }
}
