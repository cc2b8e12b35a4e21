/*
 * An audio file placed on the timeline at an offset. A positive offset puts that much silence
 * before the file; a negative one starts the file that far into it. CurrentTime and TotalTime are
 * times on the timeline, so the file ends at its own length plus the offset.
 */
using NAudio.Wave;
using System;

namespace dalroren.Player
{
    public class OffsetAudioFile : ISampleProvider, IDisposable
    {
        private AudioFileReader source_;
        private TimeSpan offset_ = TimeSpan.Zero;
        // Position on the timeline, in interleaved samples.
        private long position_ = 0;

        public OffsetAudioFile(string path) : this(new AudioFileReader(path))
        {
        }

        public OffsetAudioFile(AudioFileReader source)
        {
            source_ = source;
        }

        public WaveFormat WaveFormat => source_.WaveFormat;

        public TimeSpan Offset
        {
            get { return offset_; }
            set
            {
                offset_ = value;
                MoveSource();
            }
        }

        public TimeSpan TotalTime
        {
            get
            {
                TimeSpan total = source_.TotalTime + offset_;
                return total > TimeSpan.Zero ? total : TimeSpan.Zero;
            }
        }

        public TimeSpan CurrentTime
        {
            get { return TimeSpan.FromTicks(position_ / WaveFormat.Channels * TimeSpan.TicksPerSecond / WaveFormat.SampleRate); }
            set
            {
                position_ = ToSamples(value < TimeSpan.Zero ? TimeSpan.Zero : value);
                MoveSource();
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int written = 0;
            long silence = ToSamples(offset_) - position_;
            if (silence > 0)
            {
                written = (int)Math.Min(count, silence);
                Array.Clear(buffer, offset, written);
                position_ += written;
            }
            if (written < count)
            {
                int read = source_.Read(buffer, offset + written, count - written);
                position_ += read;
                written += read;
            }
            return written;
        }

        public void Dispose()
        {
            source_?.Dispose();
            source_ = null;
        }

        // Interleaved samples of a time, whole frames only.
        private long ToSamples(TimeSpan time)
        {
            return time.Ticks * WaveFormat.SampleRate / TimeSpan.TicksPerSecond * WaveFormat.Channels;
        }

        // Puts the file where the timeline position falls in it, at its start while the timeline
        // is still in the silence before it.
        private void MoveSource()
        {
            long source_samples = Math.Max(0, position_ - ToSamples(offset_));
            source_.Position = Math.Min(source_samples * (WaveFormat.BitsPerSample / 8), source_.Length);
        }
    }
}
