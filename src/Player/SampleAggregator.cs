/*
 * Wraps an ISampleProvider and passes its samples through on Read, scaling them in place by the
 * current StereoVolume. Stereo gets separate left and right gains; any other channel count gets
 * the overall gain alone. The first sample of each frame feeds the min/max and FFT state and the
 * events that report them.
 */
using System;
using NAudio.Dsp;
using NAudio.Wave;

namespace dalroren.Player
{
    /// <summary>
    ///     Sample aggregator用于 过滤VST的显示
    /// </summary>
    internal class SampleAggregator : ISampleProvider
    {
        private float maxValue;
        private float minValue;
        private int count;

        // FFT
        private readonly Complex[] fftBuffer;
        /// <summary>
        /// fftArgs wraps fftBuffer itself, so every FftCalculated handler sees the same array,
        /// which the next transform overwrites.
        /// </summary>
        private readonly FftEventArgs fftArgs;
        private int fftPos;
        private readonly int fftLength;
        /// <summary>
        /// The base-2 exponent of fftLength, the form FastFourierTransform.FFT takes.
        /// </summary>
        private readonly int m;
        private readonly ISampleProvider source;
        /// <summary>
        /// Cached at construction; Read steps through the buffer one frame of this many samples at
        /// a time.
        /// </summary>
        private readonly int channels;

        public StereoVolume Volume { get; set; } = StereoVolume.Max;


        public event EventHandler<MaxSampleEventArgs> MaximumCalculated;


        public int NotificationCount { get; set; }


        public event EventHandler<FftEventArgs> FftCalculated;


        public bool PerformFFT { get; set; }

        public SampleAggregator(ISampleProvider source, int fftLength = 1024)
        {
            this.channels = source.WaveFormat.Channels;
            if (!IsPowerOfTwo(fftLength))
                throw new ArgumentException("FFT Length must be a power of two");
            m = (int)Math.Log(fftLength, 2.0);
            this.fftLength = fftLength;
            fftBuffer = new Complex[fftLength];
            fftArgs = new FftEventArgs(fftBuffer);
            this.source = source;
        }

        /// <summary>
        /// x &amp; (x - 1) clears the lowest set bit and leaves zero only when one bit was set:
        /// 1024 &amp; 1023 is 0, while 1000 &amp; 999 is 992.
        /// </summary>
        private static bool IsPowerOfTwo(int x)
        {
            return (x & (x - 1)) == 0;
        }


        /// <summary>
        ///     重置
        /// </summary>
        public void Reset()
        {
            count = 0;
            maxValue = minValue = 0;
        }


        /// <summary>
        ///     Add value
        /// </summary>
        private void Add(float value)
        {
            if (PerformFFT && FftCalculated != null)
            {
                fftBuffer[fftPos].X = (float)(value * FastFourierTransform.HammingWindow(fftPos, fftLength));
                fftBuffer[fftPos].Y = 0;
                fftPos++;
                if (fftPos >= fftBuffer.Length)
                {
                    fftPos = 0;
                    FastFourierTransform.FFT(true, m, fftBuffer);
                    FftCalculated(this, fftArgs);
                }
            }

            maxValue = Math.Max(maxValue, value);
            minValue = Math.Min(minValue, value);
            count++;
            if (count >= NotificationCount && NotificationCount > 0)
            {
                MaximumCalculated?.Invoke(this, new MaxSampleEventArgs(minValue, maxValue));
                Reset();
            }
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        /// <summary>
        /// Only the samples actually read are scaled, starting at offset, and the source's count is
        /// returned unchanged.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            var read = source.Read(buffer, offset, count);
            for (var n = 0; n < read;)
            {
                // Stereo example with Volume 0.5, LeftVolume 1 and RightVolume 0.2: a frame of
                // 0.8, 0.8 becomes 0.4, 0.08. Mute zeroes both samples whatever the gains are.
                if (channels == 2)
                {
                    buffer[n + offset] *= Volume.Mute ? 0 : Volume.LeftVolume * Volume.Volume;
                    buffer[n + offset + 1] *= Volume.Mute ? 0 : Volume.RightVolume * Volume.Volume;
                }
                else
                {
                    for (int i = 0; i < channels; i++)
                        buffer[n + offset + i] *= Volume.Mute ? 0 : Volume.Volume;
                }

                Add(buffer[n + offset]);
                n += channels;
            }

            return read;
        }
    }
}
