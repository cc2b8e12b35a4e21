/*
 * Wraps a sample stream and runs each interleaved sample through the Limiter for its own channel,
 * so every channel keeps its own limiter state.
 */
using NAudio.Wave;
using System.Collections.Generic;

namespace dalroren.Player
{
    internal class SoftLimiter : ISampleProvider
    {
        private ISampleProvider input_;
        private List<Limiter> limiters_;

        public WaveFormat WaveFormat
        {
            get
            {
                return input_.WaveFormat;
            }
        }

        public SoftLimiter(ISampleProvider input)
        {
            input_ = input;
            limiters_ = new List<Limiter>();
            // Creates one Limiter per channel, fixed by the input's channel count at construction.
            for (int i = 0; i < input_.WaveFormat.Channels; i++)
            {
                limiters_.Add(new Limiter());
            }
        }

        public void Reset()
        {
            for (int i = 0; i < limiters_.Count; i++)
            {
                limiters_[i].Reset();
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int samples_read = input_.Read(buffer, offset, count);

            for (int i = 0; i < samples_read; i++)
            {
                // The channel is i modulo the channel count. In stereo, samples 0, 2 and 4 go to
                // limiter 0 and samples 1, 3 and 5 to limiter 1. Each read must therefore start on
                // a frame's first channel.
                buffer[offset + i] = limiters_[i % limiters_.Count].Process(buffer[offset + i]);
            }

            return samples_read;
        }
    }
}
