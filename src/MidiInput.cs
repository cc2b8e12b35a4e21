/*
 * Wraps a single MIDI input device, chosen by the configured device name when the singleton is
 * created. Each received event goes to this class's subscribers and straight to the MIDIOutput
 * singleton, so live playing is heard through the synthesizer. All access to the device goes
 * through input_lock_. Replacing the device through Input keeps the listening state: if the old
 * device was listening, the new one starts listening before the old one is disposed.
 */
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Devices;
using System;
using System.Linq;

namespace dalroren
{
namespace Player
{
    ////////////////////////////////////////////////////////////////////////////////////////////////

    // Midi input device

    public class MidiInput : IDisposable
    {
        private object input_lock_ = new object();
        private InputDevice input_;

        public event EventHandler<MidiEvent> EventReceived;

        public bool IsListeningForEvents { get { lock (input_lock_) { return input_ != null && input_.IsListeningForEvents; } } }

        // Compare two devices as Equals() is not the same
        static bool SameDevice(InputDevice a, InputDevice b)
        {
            // Reference equality covers two nulls and the same instance; otherwise devices match
            // by Id, so two separate objects for one port count as the same device.
            if (a == b)
                return true;
            else if (a != null && b != null && a.Id == b.Id)
                return true;
            return false;
        }

        public InputDevice Input
        {
            get { lock (input_lock_) { return input_; } }
            set
            {
                lock (input_lock_)
                {
                    // Assigning an equivalent device changes nothing, so the current device is
                    // neither disposed nor resubscribed.
                    if (!SameDevice(input_, value))
                    {
                        if (value != null)
                        {
                            value.EventReceived += OnEventReceived;
                        }
                        if (input_ != null)
                        {
                            if (input_.IsListeningForEvents)
                            {
                                input_.StopEventsListening();

                                // Restore event receive if necessary
                                value?.StartEventsListening();
                            }
                            input_?.Dispose();
                        }

                        input_ = value;
                    }
                }
            }
        }

        public static InputDevice GetInputDevice(string device_name)
        {
            if (!string.IsNullOrEmpty(device_name))
            {
                try
                {
                    // Every available device object is enumerated; the first one whose Name
                    // matches is kept and the rest are disposed. Returns null for a null or empty
                    // name, for no match, or when enumeration throws.
                    var devices = InputDevice.GetAll().ToList();
                    var found = devices.FirstOrDefault(d => d.Name == device_name);
                    foreach (var d in devices)
                    {
                        if (d != found)
                            d.Dispose();
                    }
                    return found;
                }
                catch (System.Exception)
                {
                }
            }
            return null;
        }


        public static MidiInput Get()
        {
            return _instance;
        }

        private static MidiInput _instance = new MidiInput();
        private MidiInput()
        {
            Input = GetInputDevice(RegistryConfig.Default.MIDIInput);
        }

        public void Dispose()
        {
            lock (input_lock_)
            {
                if (input_ != null)
                {
                    // Listening is stopped and the handler removed before disposal; input_ ends
                    // null in every case, so later start and stop calls do nothing.
                    if (input_.IsListeningForEvents)
                        input_.StopEventsListening();
                    input_.EventReceived -= OnEventReceived;
                    input_.Dispose();
                }

                input_ = null;
            }
        }

        /// <summary>
        /// Starting or stopping is skipped when the device is already in that state, so repeated
        /// calls are harmless.
        /// </summary>
        public void StartEventsListening()
        {
            lock (input_lock_)
            {
                if (input_ != null)
                {
                    if (!input_.IsListeningForEvents)
                        input_.StartEventsListening();
                }
            }
        }

        public void StopEventsListening()
        {
            lock (input_lock_)
            {
                if (input_ != null)
                {
                    if (input_.IsListeningForEvents)
                        input_.StopEventsListening();
                }
            }
        }

        private void OnEventReceived(object sender, MidiEventReceivedEventArgs e)
        {
            // The sender passed on is the InputDevice that raised the event, and subscribers
            // receive only the MidiEvent, not the event args.
            EventReceived?.Invoke(sender, e.Event);

            // Output midi-in to output device directly
            MIDIOutput.Get().SendEvent(e.Event);
        }
    }
    ////////////////////////////////////////////////////////////////////////////////////////////////
}
}
