/*
 * Checks AudioFileMixer.Offset, which writes a source file shifted later by a given offset. A
 * short WAV tone must come out preceded by exactly the offset's worth of silence, in the source's
 * own format, with progress ending at 1.0. A stereo sine must come out as MP3 frames. Each test
 * writes its source with NAudio's WaveFileWriter to a fresh temporary path and reads the result
 * back.
 */
using System.IO;
using System.Linq;
using System.Threading;
using dalroren.Player;
using NAudio.Wave;
using Xunit;

namespace dalroren.Tests
{
    public class AudioFileMixerTests
    {
        [Fact]
        public void OffsetWritesTheFileAfterTheOffsetIntoAWave()
        {
            string source = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
            using (var writer = new WaveFileWriter(source, new WaveFormat(8000, 16, 1)))
            {
                // 2000 mono samples at 8000 Hz last 0.25 s, each at half of full scale (16384 of
                // 32768).
                writer.WriteSamples(Enumerable.Repeat((short)16384, 2000).ToArray(), 0, 2000);
            }
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
            double last_progress = 0;

            // The callback keeps only the last value reported, so the assertion below checks that
            // progress finishes at exactly 1.0.
            Assert.True(new AudioFileMixer { Output = AudioFileMixer.OutputType.WAV }.Offset(source, System.TimeSpan.FromSeconds(0.5), output, p => last_progress = p, CancellationToken.None));

            Assert.Equal(1.0, last_progress);
            using (var reader = new WaveFileReader(output))
            {
                // WaveFileReader.Length is the size of the data chunk, so this reads every sample
                // and none of the header.
                var bytes = new byte[reader.Length];
                reader.Read(bytes, 0, bytes.Length);
                var samples = Enumerable.Range(0, bytes.Length / 2).Select(i => System.BitConverter.ToInt16(bytes, 2 * i)).ToArray();
                // 0.5 s at 8000 Hz is 4000 silent samples, then the 2000 source samples, 6000 in
                // all; that count also shows the output kept 16-bit mono at 8000 Hz.
                Assert.Equal(6000, samples.Length);
                Assert.All(samples.Take(4000), s => Assert.Equal(0, s));
                // The tone may come back as 16383 as well as 16384.
                Assert.All(samples.Skip(4000), s => Assert.InRange(s, 16383, 16384));
            }
        }

        [Fact]
        public void OffsetEncodesMp3WhenAskedTo()
        {
            string source = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
            using (var writer = new WaveFileWriter(source, new WaveFormat(44100, 16, 2)))
            {
                // 88200 interleaved values make 44100 stereo frames, 1 s at 44100 Hz, so with the
                // 1 s offset the output runs 2 s.
                writer.WriteSamples(Enumerable.Range(0, 88200).Select(i => (short)(8000 * System.Math.Sin(i * 0.05))).ToArray(), 0, 88200);
            }
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mp3");

            Assert.True(new AudioFileMixer { Output = AudioFileMixer.OutputType.MP3 }.Offset(source, System.TimeSpan.FromSeconds(1), output, null, CancellationToken.None));

            // MPEG audio frames at 320 kbps for 2 s: a frame sync first, about 80 kB in all.
            byte[] mp3 = File.ReadAllBytes(output);
            Assert.Equal(0xFF, mp3[0]);
            // The sync is eleven set bits, all of the first byte and the top three of the second,
            // so the file starts with an audio frame and not with a tag.
            Assert.Equal(0xE0, mp3[1] & 0xE0);
            Assert.InRange(mp3.Length, 60000, 100000);
        }
    }
}
