/*
 * Holds one process-wide Fluidsynth-backed output device behind a lock and forwards playback and
 * live-input events to it. The private constructor, run by the static _instance initializer,
 * builds a device from a soundfont beside the executable and the configured audio driver. It
 * stores the device through the Output setter, which disposes the previous device and relays the
 * new one's EventSent through this object. Each send method takes output_lock_ and logs device
 * errors instead of rethrowing, so a null or failing device turns calls into no-ops.
 */
using dalroren.Player.MIDI.Fluidsynth;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Devices;
using System;
using System.IO;
using System.Windows;

namespace dalroren
{
namespace Player
{
    ////////////////////////////////////////////////////////////////////////////////////////////////

    // Midi output device

    public class MIDIOutput : IDisposable
    {

        private object output_lock_ = new object();
        private FluidsynthOutput output_;
        public string SoundFontPath { get; set; }
        public event EventHandler<MidiEventSentEventArgs> EventSent;

        /// <summary>
        /// Returns null when the soundfont path is null or empty, or when constructing the device
        /// throws, after logging the exception. The logger is fetched directly here because
        /// _instance is declared before Logger, so Logger is still null while the singleton's
        /// constructor reaches this method.
        /// </summary>
        public static FluidsynthOutput CreateOutputDevice(string sound_font, string audio_driver)
        {
            if (!string.IsNullOrEmpty(sound_font))
            {
                try
                {
                    return new FluidsynthOutput(sound_font, audio_driver);
                }
                catch (System.Exception e)
                {
                    NLog.LogManager.GetCurrentClassLogger().Error(e);
                }
            }

            return null;
        }

        public static MIDIOutput Get()
        {
            return _instance;
        }

        // Constructors
        private static MIDIOutput _instance = new MIDIOutput();
        private MIDIOutput()
        {
            ResetOutDevice();
        }

        public void ResetOutDevice()
        {
            // NOTE: ensure soundfont loaded least once before Output_..setter triggered
            string exeDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            // The soundfont is looked up in a Resources folder next to the running executable, not
            // in the working directory.
            SoundFontPath = Path.Combine(exeDir, "Resources", "GeneralUser GS v1.471.sf2");
            Output = CreateOutputDevice(SoundFontPath, RegistryConfig.Default.AudioOutput);
        }

        public FluidsynthOutput Output
        {
            get { lock(output_lock_) { return output_; } }
            set
            {
                lock (output_lock_)
                {
                    // The previous device is disposed before the new one is attached, so nothing
                    // should keep using a device after it has been replaced here.
                    output_?.Dispose();

                    if (value != null)
                    {
                        // Subscribing here lets this class's EventSent report events from
                        // whichever device is current.
                        value.EventSent += OnEventSend;
                    }

                    output_ = value;
                }

            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        // Prepares the output device for sending events.
        public void PrepareForEventsSending()
        {
            lock (output_lock_)
            {
                try
                {
                    // Reading Output re-enters output_lock_ on the same thread, which Monitor
                    // allows.
                    Output?.PrepareForEventsSending();
                }
                catch (System.Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        // Sends a MIDI event to the output device directly.
        public void SendEvent(MidiEvent midiEvent)
        {
            lock (output_lock_)
            {
                try
                {
                    Output?.SendEvent(midiEvent);
                }
                catch (System.Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        public void TurnAllNotesOff()
        {
            lock (output_lock_)
            {
                try
                {
                    Output?.TurnAllNotesOff();
                }
                catch (System.Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        private void OnEventSend(object sender, MidiEventSentEventArgs args)
        {
            // Re-raises with this object as sender, so subscribers see MIDIOutput rather than the
            // underlying device.
            EventSent?.Invoke(this, args);
        }

        public void Dispose()
        {
            lock (output_lock_)
            {
                // The handler is removed before disposal so the old device no longer relays
                // through this object; output_ then stays null, so later send calls do nothing.
                if (output_ != null)
                {// Remove event handlers
                    output_.EventSent -= OnEventSend;
                    output_.Dispose();
                    output_ = null;
                }
            }
        }
    }
    ////////////////////////////////////////////////////////////////////////////////////////////////
}
}
