/*
 * Feeds six fixed stereo samples through SampleAggregator with the left channel scaled by 0.5,
 * then checks the single maximum and minimum it reports.
 */
using System.Collections.Generic;
using dalroren.Player;
using NAudio.Wave;
using Xunit;

namespace dalroren.Tests
{
    public class SampleAggregatorTests
    {
        private class Samples : ISampleProvider
        {
            private readonly float[] data_;
            public Samples(params float[] data) { data_ = data; }
            public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
            public int Read(float[] buffer, int offset, int count)
            {
                // Ignores count and returns the whole array on every call.
                data_.CopyTo(buffer, offset);
                return data_.Length;
            }
        }

        [Fact]
        public void ReadReportsTheLevelOfTheScaledLeftChannel()
        {
            var aggregator = new SampleAggregator(new Samples(0.8f, 0.1f, -0.6f, 0.1f, 0.2f, 0.9f)) { NotificationCount = 3 };
            aggregator.Volume = new StereoVolume(0.5f, 1, 1, false);
            var levels = new List<MaxSampleEventArgs>();
            aggregator.MaximumCalculated += (s, e) => levels.Add(e);

            aggregator.Read(new float[6], 0, 6);

            var level = Assert.Single(levels);
            // The left samples are 0.8, −0.6 and 0.2; scaled by 0.5 they become 0.4, −0.3 and 0.1,
            // so the maximum is 0.4 and the minimum is −0.3.
            Assert.Equal(0.4f, level.MaxSample, 3);
            Assert.Equal(-0.3f, level.MinSample, 3);
        }
    }
}
