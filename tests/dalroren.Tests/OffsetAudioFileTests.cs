/*
 * Checks how OffsetAudioFile places a wave file on the timeline. MakeWave writes 2000 constant
 * samples. ReadAll drains a sample provider 1000 samples at a time. The tests compare the silence
 * and the sound they read against the offset and the current time.
 */
using System.IO;
using System.Linq;
using dalroren.Player;
using NAudio.Wave;
using Xunit;

namespace dalroren.Tests
{
    public class OffsetAudioFileTests
    {
        // A mono 8000 Hz file of 0.25 s (2000 samples) at level 0.5.
        private static string MakeWave()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");
            using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
            {
                // 16384 is half of 16-bit full scale (32768), so each sample reads back as 0.5.
                writer.WriteSamples(Enumerable.Repeat((short)16384, 2000).ToArray(), 0, 2000);
            }
            return path;
        }

        private static float[] ReadAll(ISampleProvider source)
        {
            var buffer = new float[20000];
            int total = 0, read;
            // Asks for at most 1000 samples per call into a 20000-sample buffer and stops at the
            // first read that returns 0.
            while ((read = source.Read(buffer, total, 1000)) > 0)
            {
                total += read;
            }
            return buffer.Take(total).ToArray();
        }

        [Theory]
        [InlineData(-125, 0, 1000)]     // the file's first 0.125 s skipped
        public void OffsetPlacesTheFileOnTheTimeline(int offset_ms, int silent, int sounding)
        {
            using (var file = new OffsetAudioFile(MakeWave()))
            {
                file.Offset = System.TimeSpan.FromMilliseconds(offset_ms);
                // At −125 ms the total is 250 − 125 = 125 ms, with no silence in front: 0.125 s ×
                // 8000 Hz = 1000 samples.
                Assert.Equal(System.TimeSpan.FromMilliseconds(250 + offset_ms), file.TotalTime);

                float[] samples = ReadAll(file);

                Assert.Equal(silent + sounding, samples.Length);
                Assert.All(samples.Take(silent), s => Assert.Equal(0f, s));
                Assert.All(samples.Skip(silent), s => Assert.Equal(0.5f, s, 3));
            }
        }

        [Fact]
        public void SeekingInsideTheSilenceStillStartsTheFileAtTheOffset()
        {
            using (var file = new OffsetAudioFile(MakeWave()))
            {
                // An offset of 500 ms puts 4000 samples of silence before the file. Seeking to 250
                // ms leaves 2000 silent samples, then the 2000 samples of the file, so index 2000
                // is the first sounding one.
                file.Offset = System.TimeSpan.FromMilliseconds(500);
                file.CurrentTime = System.TimeSpan.FromMilliseconds(250);

                float[] samples = ReadAll(file);

                Assert.Equal(4000, samples.Length);
                Assert.Equal(0f, samples[1999]);
                Assert.Equal(0.5f, samples[2000], 3);
            }
        }
    }
}
