/*
 * Plays one MixerFile at a time through a WaveOut device chosen by product name, and routes the
 * samples through a SampleAggregator that applies the current StereoVolume. Load stops playback,
 * disposes the previous source, creates the device on first use and opens the new source. The
 * player then owns that source until the next Load or Dispose. Play, Pause, Stop and Seek act only
 * once a device or source exists. The aggregator's level and FFT events and the device's stop
 * event are raised again with this player as sender.
 */
using NAudio.Wave;
using NLog;
using System;

namespace dalroren.Player
{
    public class AudioPlayback : IPlayer, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created on the first Load and kept across later loads; only Dispose releases it.
        /// </summary>
        private IWavePlayer playbackDevice;
        private MixerFile source_;
        private SampleAggregator sampleAggregator_;
        /// <summary>
        /// Kept here so that a volume set before any file is loaded is applied when OpenFile builds
        /// the aggregator.
        /// </summary>
        private StereoVolume volume_ = StereoVolume.Max;

        #region Public interface

        /// <summary>
        /// The setter also pushes the value to the current aggregator, so samples read after the
        /// change use it.
        /// </summary>
        public StereoVolume Volume
        {
            get => volume_;
            set
            {
                volume_ = value;
                if (sampleAggregator_ != null)
                    sampleAggregator_.Volume = value;
            }
        }

        private delegate bool LoadDelegate(MixerFile source);


        /// <summary>
        ///     Loads specified file for playback
        /// </summary>
        /// <param name="source">Source to be loaded</param>
        public bool Load(MixerFile source)
        {
            if (source == null)
                return false;

            // The steps run in this order so the old source is stopped and released before the
            // device is initialised with the new one.
            var d = new LoadDelegate((MixerFile s) =>
            {
                Stop();
                CloseFile();

                EnsureDeviceCreated();
                return OpenFile(s);
            });

            // BeginInvoke runs the work on a thread-pool thread, but EndInvoke waits for it at
            // once. Load therefore still blocks its caller and returns OpenFile's result, and an
            // exception escaping the lambda is rethrown here.
            var result = d.BeginInvoke(source, null, null);
            return d.EndInvoke(result);
        }


        private void CloseFile()
        {
            source_?.Dispose();
            source_ = null;
        }


        /// <summary>
        ///     Opens the specified audio source.
        /// </summary>
        /// <param name="source">Source to be opened</param>
        /// <returns>True if opening succeeded otherwise false. On success audio file can be played.</returns>
        private bool OpenFile(MixerFile source)
        {
            try
            {
                if (source == null)
                    return false;
                // source_ is set before anything can fail, so the catch block's CloseFile disposes
                // this source too; after a failed open the caller's MixerFile is disposed.
                source_ = source;
                // A NotificationCount of SampleRate / 100 means 441 samples per MaximumCalculated
                // report at 44100 Hz. PerformFFT is off, so FftCalculated is not raised unless it
                // is switched on later.
                sampleAggregator_ =
                    new SampleAggregator(source, 1024)
                    {
                        NotificationCount = source_.WaveFormat.SampleRate / 100,
                        PerformFFT = false
                    };

                // Subscribe to receive notifications
                sampleAggregator_.FftCalculated += (s, a) => FftCalculated?.Invoke(this, a);
                sampleAggregator_.MaximumCalculated += (s, a) => MaximumCalculated?.Invoke(this, a);
                sampleAggregator_.Volume = Volume;

                // The device pulls its audio through the aggregator, so every sample played passes
                // through its volume scaling.
                playbackDevice.Init(sampleAggregator_);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Problem opening file");
                CloseFile();
                return false;
            }
        }


        /// <summary>
        ///     Helper to create correct device to be used
        /// </summary>
        private void EnsureDeviceCreated()
        {
            if (playbackDevice == null)
                CreateDevice();
        }


        /// <summary>
        ///     Called when playback is stopped. Forward event to interested listeners.
        /// </summary>
        private void OnPlaybackStopped(object sender, StoppedEventArgs e)
        {
            PlaybackStopped?.Invoke(this, e);
        }


        /// <summary>
        ///     Create a new output device from playback device enumerations
        /// </summary>
        private void CreateDevice()
        {
            // If no device's ProductName matches the configured name, DeviceNumber keeps WaveOut's
            // default.
            var waveOut = new WaveOut();
            //根据选择的 设备名称   确定 audio_输出参数
            for (var index = 0; index < WaveOut.DeviceCount; ++index)
                if (WaveOut.GetCapabilities(index).ProductName == RegistryConfig.Default.AudioOutput)
                {
                    waveOut.DeviceNumber = index;
                    break;
                }

            waveOut.PlaybackStopped += OnPlaybackStopped;
            playbackDevice = waveOut;
        }

        #endregion

        #region IAudioPlayer members

        public event EventHandler<FftEventArgs> FftCalculated;

        public event EventHandler<MaxSampleEventArgs> MaximumCalculated;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;


        /// <summary>
        ///     Starts playing the audio file
        /// </summary>
        public void Play()
        {
            // Does nothing without both a device and a source, or while the device is already
            // playing.
            if (playbackDevice != null && source_ != null && playbackDevice.PlaybackState != PlaybackState.Playing)
            {
                if (playbackDevice.PlaybackState != PlaybackState.Paused)
                    playbackDevice.Stop();
                playbackDevice.Play();
            }
        }


        /// <summary>
        ///     Pauses the audio
        /// </summary>
        public void Pause()
        {
            // Pauses the device and leaves source_ untouched.
            playbackDevice?.Pause();
        }


        /// <summary>
        ///     Stops the audio
        /// </summary>
        public void Stop()
        {
            playbackDevice?.Stop();
        }


        public void Dispose()
        {
            // Stops the device before disposing the source it reads from, then releases the
            // device; nulling it turns later Play, Pause and Stop calls into no-ops.
            Stop();
            CloseFile();

            playbackDevice?.Dispose();
            playbackDevice = null;
        }


        /// <summary>
        ///     Sets the position of the audio source to the specified time
        /// </summary>
        /// <param name="time">Time to where set playback position</param>
        public void Seek(TimeSpan time)
        {
            // Without a loaded source there is nothing to move, so the call is ignored.
            if (source_ == null)
                return;

            source_.Seek(time);
        }
        #endregion

        public TimeSpan GetTotalTime()
        {
            // Reports zero length until a file has been loaded.
            if (source_ == null)
                return TimeSpan.Zero;
            else
                return source_.Duration;
        }
    }
}
