/*
 * Turns an audio file into outline polygons for drawing its waveform. Render sizes an image at
 * 1024 columns per minute and works out how many samples fall in each column. PeakProvider reads
 * that many interleaved samples per call and reduces them to a minimum and maximum for each
 * channel. The private Render maps each column's peaks to a top point and a bottom point per
 * channel, with X in audio ticks and Y stacked by channel.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using NAudio.Wave;

namespace dalroren.Player
{
    public class PeakProvider
    {
        private readonly ISampleProvider Provider;
        private readonly float[] ReadBuffer;

        /// <summary>
        /// One PeakInfo per channel, reused and overwritten by every GetNextPeak call.
        /// </summary>
        public PeakInfo[] Current;

        public PeakProvider(ISampleProvider provider, int channels, int samplesPerPeak)
        {
            Provider = provider;
            this.ReadBuffer = new float[samplesPerPeak];
            Current = new PeakInfo[channels];
            for (var i = 0; i < channels; i++) Current[i] = new PeakInfo();
        }

        public bool GetNextPeak()
        {
            var count = Provider.Read(ReadBuffer, 0, ReadBuffer.Length);
            var channels = Current.Length;
            // Fewer samples than one frame means the source is exhausted: the peaks are zeroed and
            // false tells the caller.
            if (count < channels)
            {
                for (var i = 0; i < channels; i++)
                    Current[i].Max = Current[i].Min = 0;
                return false;
            }

            // Stereo example: a ReadBuffer of 0.1, -0.2, 0.5, 0.3 gives left max 0.5 and min 0.1,
            // and right max 0.3 and min -0.2. The first frame seeds each channel's max and min.
            var samples_per_channel = count / Current.Length;
            for (var n = 0; n < samples_per_channel; n++)
            {
                for (var channel = 0; channel < channels; channel++)
                    if (n == 0)
                    {
                        Current[channel].Max = ReadBuffer[channel];
                        Current[channel].Min = ReadBuffer[channel];
                    }
                    else
                    {
                        var sample = ReadBuffer[n * channels + channel];
                        if (sample > Current[channel].Max) Current[channel].Max = sample;
                        if (sample < Current[channel].Min) Current[channel].Min = sample;
                    }
            }

            return true;
        }
    }

    public class PeakInfo
    {
        public PeakInfo()
        {
            Max = 0;
            Min = 0;
        }

        public float Min { get; set; }

        public float Max { get; set; }
    }

    public class WaveFormRenderer
    {
        public static Point[,] Render(string selectedFile, double height, CancellationToken cancellation)
        {
            if (cancellation.IsCancellationRequested) return null;
            using var wave = new AudioFileReader(selectedFile);
            // The width is 1024 per minute of audio, so a 3-minute file gets 3072 columns.
            var image_size = new Size(wave.TotalTime.TotalMinutes * 1024, height);
            var bytesPerSample = wave.WaveFormat.BitsPerSample / 8;
            // The byte length divided by bytes per sample counts all interleaved samples, which
            // are then spread over the width.
            var samples = (int)(wave.Length / bytesPerSample / image_size.Width);

            // Rounds up to a multiple of BlockAlign, so 1001 with BlockAlign 8 becomes 1008.
            // BlockAlign is a multiple of the channel count, so each read covers whole frames.
            samples += wave.WaveFormat.BlockAlign - 1;
            samples -= samples % wave.WaveFormat.BlockAlign;
            var provider = new PeakProvider(wave, wave.WaveFormat.Channels, samples);
            return Render(provider, wave.TotalTime, image_size, cancellation);
        }

        /// <summary>
        ///     Returns Points[channel, column]
        /// </summary>
        private static Point[,] Render(PeakProvider peakProvider, TimeSpan duration, Size image_size,
            CancellationToken cancellation)
        {
            var w = (int)image_size.Width;
            var h = (int)image_size.Height;
            var channels = peakProvider.Current.Length;
            // Each channel row holds 2w points. Tops sit at x and bottoms are mirrored at 2w - x -
            // 1, so the row traces the upper edge left to right and the lower edge back, forming
            // one closed outline.
            var ret = new Point[channels, (int)image_size.Width * 2];
            var height_per_channel = h / channels;
            for (var x = 0; x < w; x++)
            {
                // Cancellation returns null rather than a partial result.
                if (cancellation.IsCancellationRequested) return null;
                PeakInfo[] maxPeaks = null;
                if (peakProvider.GetNextPeak()) maxPeaks = peakProvider.Current;

                for (var channel = 0; channel < channels; channel++)
                {
                    // A sample in -1..1 maps to 0..height_per_channel. With a height of 200 and
                    // two channels, a max of 0.5 gives 75, which moves to 175 for channel 1.
                    // Columns past the end of the data get 0 before the channel offset.
                    var top = maxPeaks == null ? 0 : (maxPeaks[channel].Max + 1d) / 2d * height_per_channel;
                    var bottom = maxPeaks == null ? 0 : (maxPeaks[channel].Min + 1d) / 2d * height_per_channel;
                    // X is in ticks of audio time, not pixels: column 1536 of a 3072-wide,
                    // 3-minute file sits at 90 seconds.
                    var xpos = x * duration.Ticks / image_size.Width;
                    ret[channel, x] = new Point(xpos, (int)top + channel * height_per_channel);
                    ret[channel, w * 2 - x - 1] = new Point(xpos, (int)bottom + channel * height_per_channel);
                }
            }

            return ret;
        }
    }
}
