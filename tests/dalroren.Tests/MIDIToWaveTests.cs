using System.IO;
using System.Linq;
using dalroren.Player;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using NAudio.Wave;
using Xunit;

namespace dalroren.Tests
{
    public class MIDIToWaveTests
    {
        [Fact]
        public void ToWaveRendersTheNotesOfAMidiFile()
        {
            // One quarter note at the default 120 BPM: 0.5 s of sound.
            string midi = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mid");
            new MidiFile(new TrackChunk(
                new NoteOnEvent((SevenBitNumber)60, (SevenBitNumber)100),
                new NoteOffEvent((SevenBitNumber)60, SevenBitNumber.MinValue) { DeltaTime = 96 })).Write(midi);
            string wave = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
            // The program finds its SoundFont beside its executable, which is Mono here: the shipped copy is handed in.
            MIDIOutput.Get().SoundFontPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources", "GeneralUser GS v1.471.sf2");

            Assert.True(MIDIToWave.ToWave(midi, wave));

            using (var reader = new AudioFileReader(wave))
            {
                // The note and the release tail FluidSynth lets ring out after the file ends.
                Assert.InRange(reader.TotalTime.TotalSeconds, 0.5, 5);
                var samples = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels / 2];
                reader.Read(samples, 0, samples.Length);
                Assert.True(samples.Max(s => System.Math.Abs(s)) > 0.01f);
            }
        }
    }
}
