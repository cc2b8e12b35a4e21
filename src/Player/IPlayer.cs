/*
 * What PlaybackControl drives on every track player alike: the audio-file player and the MIDI
 * players both start, pause, stop, seek, report their length and take a track volume.
 */
using System;

namespace dalroren.Player
{
    public interface IPlayer : IDisposable
    {
        StereoVolume Volume { get; set; }

        void Play();

        void Pause();

        void Stop();

        void Seek(TimeSpan time);

        TimeSpan GetTotalTime();
    }
}
