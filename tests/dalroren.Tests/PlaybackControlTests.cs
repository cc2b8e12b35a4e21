/*
 * Drives MIDI playback and input with small MIDI files written to the temp folder. The first test
 * selects a file as the input keyboard through DALROREN_MIDI_INPUT and its file name, turns on
 * input mode and times the key events it receives. The second plays the file as a muted
 * accompaniment and records what reaches the output device. The third converts a two-point volume
 * line into control items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using dalroren.Player;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Xunit;

namespace dalroren.Tests
{
    public class PlaybackControlTests
    {
        // A project (MusicScoreFile) can't be made under Mono, so the player never plays and the keys
        // stop at MidiInput, before they become MIDIInputEvents.
        [Fact]
        public void MidiInputModeListensToTheChosenKeyboard()
        {
            // One quarter note at the default 120 BPM: key 60 pressed, released 0.5 s later.
            string midi = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mid");
            new MidiFile(new TrackChunk(
                new NoteOnEvent((SevenBitNumber)60, (SevenBitNumber)100),
                new NoteOffEvent((SevenBitNumber)60, SevenBitNumber.MinValue) { DeltaTime = 96 })).Write(midi);
            // The environment variable and the chosen device both refer to this file, and both are
            // reset in finally so later tests start with no input.
            Environment.SetEnvironmentVariable("DALROREN_MIDI_INPUT", midi);
            var keys = new List<(MidiEvent, TimeSpan)>();
            var released = new ManualResetEventSlim();
            // Elapsed timestamps let the test check that the release comes about 0.5 s after the
            // press (0.45 to 1 s allowed).
            var clock = Stopwatch.StartNew();
            EventHandler<MidiEvent> on_key = (sender, e) =>
            {
                keys.Add((e, clock.Elapsed));
                if (e is NoteOffEvent)
                {
                    released.Set();
                }
            };
            // As the device settings choose a keyboard.
            MidiInput.Get().Input = MidiInput.GetInputDevice(Path.GetFileName(midi));
            MidiInput.Get().EventReceived += on_key;
            try
            {
                PlaybackControl.Get().IsMidiInputMode = true;

                // Waits up to 5 s for the note-off, then expects exactly two events, the press
                // first.
                Assert.True(released.Wait(TimeSpan.FromSeconds(5)));
                Assert.Equal(2, keys.Count);
                Assert.Equal(60, (byte)Assert.IsType<NoteOnEvent>(keys[0].Item1).NoteNumber);
                Assert.InRange((keys[1].Item2 - keys[0].Item2).TotalSeconds, 0.45, 1);
            }
            finally
            {
                // Input mode is switched off before the handler is removed and the input cleared,
                // whether or not the asserts passed.
                PlaybackControl.Get().IsMidiInputMode = false;
                MidiInput.Get().EventReceived -= on_key;
                MidiInput.Get().Input = null;
                Environment.SetEnvironmentVariable("DALROREN_MIDI_INPUT", null);
            }
        }

        [Fact]
        public void AMutedAccompanimentReleasesNoNoteItNeverStarted()
        {
            // Key 60 on channel 0 for 0.5 s, the key a MIDI track on channel 0 may be holding.
            string midi = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mid");
            new MidiFile(new TrackChunk(
                new NoteOnEvent((SevenBitNumber)60, (SevenBitNumber)100),
                new NoteOffEvent((SevenBitNumber)60, SevenBitNumber.MinValue) { DeltaTime = 96 })).Write(midi);
            var player = MidiPlayback.Get().OpenAccompaniment(midi, TimeSpan.Zero, "accompaniment");
            var sent = new List<MidiEvent>();
            var finished = new ManualResetEventSlim();
            // Every event the output device sends during playback is recorded.
            player.Player.OutputDevice.EventSent += (sender, e) => sent.Add(e.Event);
            player.Player.Finished += (sender, e) => finished.Set();
            try
            {
                player.Volume = new StereoVolume { Mute = true };
                player.Play();

                Assert.True(finished.Wait(TimeSpan.FromSeconds(5)));
                // With mute on, no note-on goes out, so no note-off may go out either, not even at
                // the end of playback.
                Assert.Empty(sent.OfType<NoteEvent>());
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void AVolumeLineReachesItsLastPointsValue()
        {
            // Y 2 is MIDI value 127: the line rises from silence to full over 100 ticks.
            var volume = new VolumeMap(new[] { new System.Windows.Point(0, 0), new System.Windows.Point(100, 2) }, utility.LinePointHelp.LineType.line);

            // The last control item lands on the final point: x 100 gives time 100, and y 2 gives
            // value 127.
            ControlItem last = volume.ToControlItems().Last();

            Assert.Equal(100, last.Time);
            Assert.Equal(127, (byte)last.Value);
        }
    }
}
