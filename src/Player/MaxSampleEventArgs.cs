/*
 * Event payloads for level and FFT reports, plus StereoVolume, the gain setting that the player
 * and the aggregator share. StereoVolume is a mutable struct holding an overall gain, separate
 * left and right gains and a mute flag. A sample's gain is the overall value times its channel's
 * gain, or zero when muted.
 */
using System;
using System.Diagnostics;
using NAudio.Dsp;

namespace dalroren.Player
{
    public class MaxSampleEventArgs : EventArgs
    {
        [DebuggerStepThrough]
        public MaxSampleEventArgs(float minValue, float maxValue)
        {
            MaxSample = maxValue;
            MinSample = minValue;
        }

        public float MaxSample { get; private set; }
        public float MinSample { get; private set; }
    }

    public class FftEventArgs : EventArgs
    {
        [DebuggerStepThrough]
        public FftEventArgs(Complex[] result)
        {
            // Result is the array handed to the constructor, not a copy of it.
            Result = result;
        }

        public Complex[] Result { get; private set; }
    }

    public struct StereoVolume
    {
        /// <summary>
        /// Zero is the default struct: every gain is 0 and Mute is false, so it silences without
        /// counting as muted.
        /// </summary>
        public static readonly StereoVolume Zero = new StereoVolume();
        public static readonly StereoVolume Max = new StereoVolume(1, 1, 1, false);
        public static readonly StereoVolume MuteVolume = new StereoVolume(0, 0, 0, true);
        public static readonly StereoVolume FullLeft = Left(1);
        public static readonly StereoVolume FullRight = Right(1);

        public StereoVolume(float volume, float leftVolume, float rightVolume, bool mute)
        {
            Volume = volume;
            LeftVolume = leftVolume;
            RightVolume = rightVolume;
            Mute = mute;
        }

        public float Volume { get; set; }
        public float LeftVolume { get; set; }
        public float RightVolume { get; set; }
        public bool Mute { get; set; }

        /// <summary>
        /// Right(0.5) gives overall 1, left 0 and right 0.5, so sound comes only from the right
        /// channel.
        /// </summary>
        public static StereoVolume Right(float volume)
        {
            return new StereoVolume(1, 0, volume, false);
        }

        public static StereoVolume Left(float volume)
        {
            return new StereoVolume(1, volume, 0, false);
        }

        /// <summary>
        /// Compares all four fields with exact float equality.
        /// </summary>
        public bool Equals(StereoVolume other)
        {
            return Volume == other.Volume && LeftVolume == other.LeftVolume &&
                   RightVolume == other.RightVolume && Mute == other.Mute;
        }
    }
}
