// Stand-in for Melanchall.DryWetMidi: the Devices namespace's device interfaces, input devices and
// playback clock. No MIDI device exists here, so InputDevice.GetAll is empty, unless the environment
// variable DALROREN_MIDI_INPUT names a .mid file: then it lists one device, played by that file,
// which while listening raises the file's events as EventReceived in real time (a Playback of the
// file, from its start each time listening starts). The clock is real, driven by a
// System.Threading.Timer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;

namespace Melanchall.DryWetMidi.Devices
{
    /// <summary>
    /// InputDevice builds its Playback on the first StartEventsListening and gives it the private
    /// Keys device as output, so each event the playback sends comes straight back as this device's
    /// EventReceived, raised on a thread-pool timer thread rather than the caller's. MidiClock
    /// measures time with a Stopwatch offset by the last SetCurrentTime value. Its generator's
    /// Timer fires Ticked every interval and drops any tick that arrives while the previous one is
    /// still running.
    /// </summary>
    public sealed class MidiEventSentEventArgs : EventArgs
    {
        public MidiEventSentEventArgs(MidiEvent midiEvent)
        {
            Event = midiEvent;
        }

        public MidiEvent Event { get; }
    }

    public sealed class MidiEventReceivedEventArgs : EventArgs
    {
        public MidiEventReceivedEventArgs(MidiEvent midiEvent)
        {
            Event = midiEvent;
        }

        public MidiEvent Event { get; }
    }

    public interface IOutputDevice : IDisposable
    {
        event EventHandler<MidiEventSentEventArgs> EventSent;

        void PrepareForEventsSending();

        void SendEvent(MidiEvent midiEvent);
    }

    public sealed class InputDevice : IDisposable
    {
        private readonly string path_;
        private Playback playback_;

        private InputDevice(int id, string name, string path)
        {
            Id = id;
            Name = name;
            path_ = path;
        }

        public event EventHandler<MidiEventReceivedEventArgs> EventReceived;

        public int Id { get; }

        public string Name { get; }

        public bool IsListeningForEvents { get; private set; }

        public static ICollection<InputDevice> GetAll()
        {
            var devices = new List<InputDevice>();
            string path = Environment.GetEnvironmentVariable("DALROREN_MIDI_INPUT");
            if (File.Exists(path))
            {
                devices.Add(new InputDevice(0, Path.GetFileName(path), path));
            }
            return devices;
        }

        public void StartEventsListening()
        {
            if (playback_ == null)
            {
                playback_ = MidiFile.Read(path_).GetPlayback(new Keys(this));
                playback_.InterruptNotesOnStop = true;
            }
            playback_.MoveToTime(new MetricTimeSpan(0));
            playback_.Start();
            IsListeningForEvents = true;
        }

        public void StopEventsListening()
        {
            playback_?.Stop();
            IsListeningForEvents = false;
        }

        public void Dispose()
        {
            playback_?.Dispose();
            IsListeningForEvents = false;
        }

        // The file's playback plays the keys: each event it sends is received from the device.
        private sealed class Keys : IOutputDevice
        {
            private readonly InputDevice device_;

            public Keys(InputDevice device)
            {
                device_ = device;
            }

            public event EventHandler<MidiEventSentEventArgs> EventSent
            {
                add { }
                remove { }
            }

            public void PrepareForEventsSending()
            {
            }

            public void SendEvent(MidiEvent midiEvent) => device_.EventReceived?.Invoke(device_, new MidiEventReceivedEventArgs(midiEvent));

            public void Dispose()
            {
            }
        }
    }

    public abstract class TickGenerator : IDisposable
    {
        internal abstract void Start(TimeSpan interval, Action tick);

        internal abstract void Stop();

        public void Dispose() => Stop();
    }

    public sealed class HighPrecisionTickGenerator : TickGenerator
    {
        private Timer timer_;
        private int in_tick_;

        internal override void Start(TimeSpan interval, Action tick)
        {
            Stop();
            timer_ = new Timer(_ =>
            {
                // A tick still running when the next one comes makes that one be skipped.
                if (Interlocked.Exchange(ref in_tick_, 1) == 0)
                {
                    try
                    {
                        tick();
                    }
                    finally
                    {
                        in_tick_ = 0;
                    }
                }
            }, null, interval, interval);
        }

        internal override void Stop()
        {
            timer_?.Dispose();
            timer_ = null;
        }
    }

    public sealed class MidiClock : IDisposable
    {
        private readonly TickGenerator tick_generator_;
        private readonly TimeSpan interval_;
        private readonly Stopwatch stopwatch_ = new Stopwatch();
        private TimeSpan start_time_ = TimeSpan.Zero;

        public MidiClock(bool startImmediately, TickGenerator tickGenerator, TimeSpan interval)
        {
            tick_generator_ = tickGenerator ?? new HighPrecisionTickGenerator();
            interval_ = interval;
            if (startImmediately)
            {
                Start();
            }
        }

        public event EventHandler Ticked;

        public bool IsRunning => stopwatch_.IsRunning;

        public TimeSpan CurrentTime => start_time_ + stopwatch_.Elapsed;

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            stopwatch_.Start();
            tick_generator_.Start(interval_, () => Ticked?.Invoke(this, EventArgs.Empty));
        }

        // Stops ticking and keeps the current time.
        public void Stop()
        {
            tick_generator_.Stop();
            stopwatch_.Stop();
        }

        public void ResetCurrentTime() => SetCurrentTime(TimeSpan.Zero);

        public void SetCurrentTime(TimeSpan time)
        {
            start_time_ = time;
            if (IsRunning)
            {
                stopwatch_.Restart();
            }
            else
            {
                stopwatch_.Reset();
            }
        }

        public void Dispose()
        {
            Stop();
            tick_generator_.Dispose();
        }
    }
}
