/*
 * Plays MIDI through a Fluidsynth synthesizer set up from a SoundFont path and an optional audio
 * device name. The constructor stores both and calls PrepareForEventsSending, which builds the
 * settings, synth and audio driver that every other member reads. SendEvent maps each DryWetMidi
 * event to the matching synth call and raises EventSent for the events it accepts. GetPresets and
 * GetCurrentBank read state from the live synth, and Dispose releases the driver, synth and
 * settings in the reverse of their creation order.
 */
using System;
using System.Collections.Generic;
using Fluidsynth;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Devices;
using MidiEvent = Melanchall.DryWetMidi.Core.MidiEvent;
using NLog;

namespace dalroren.Player.MIDI.Fluidsynth
{
    /// <summary>
    /// MIDI信号输出设备
    /// </summary>
    public class FluidsynthOutput : IOutputDevice
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The three native objects below exist together or are all null; a null synth means no
        /// SoundFont is loaded and events are dropped.
        /// </summary>
        private global::Fluidsynth.Settings settings_ = null;
        private global::Fluidsynth.Synth synth_ = null;
        private global::Fluidsynth.AudioDriver audio_driver_ = null;
        /// <summary>
        /// Kept so PrepareForEventsSending can rebuild the synth later from the same inputs.
        /// </summary>
        private string sound_font_ = null;
        private string audio_driver_name_ = null;

        /// <summary>
        /// Событие о имеющем быть отправленном MidiEvent
        /// </summary>
        public event EventHandler<MidiEventSentEventArgs> EventSent;

        /// <summary>
        /// 设备是否已被清理
        /// </summary>
        public bool Disposed { get; private set; }

        /// <summary>
        /// 创建MIDI信号输出设备
        /// </summary>
        /// <param name="sound_font">SoundFont路径</param>
        /// <param name="audio_driver">当前使用的音频设备名称</param>
        public FluidsynthOutput(string sound_font, string audio_driver)
        {
            this.sound_font_ = sound_font;
            this.audio_driver_name_ = audio_driver;
            PrepareForEventsSending();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // The driver is released first because it was created from the synth and settings
            // released after it.
            audio_driver_?.Dispose();
            audio_driver_ = null;
            synth_?.Dispose();
            synth_ = null;
            settings_?.Dispose();
            settings_ = null;
            Disposed = true;
        }

        /// <summary>
        /// 加载声音字体配置
        /// </summary>
        public void PrepareForEventsSending()
        {
            // Returns early when already prepared, so repeated calls keep the loaded font and any
            // notes that are playing.
            if (synth_ != null && settings_ != null)
            {
                return;
            }
            // Clears any partial state left by an earlier failed setup before building again.
            audio_driver_?.Dispose();
            audio_driver_ = null;
            synth_?.Dispose();
            synth_ = null;
            settings_?.Dispose();
            settings_ = null;
            // With no path, the method logs and returns with every native object null, so
            // SendEvent ignores all later events.
            if (string.IsNullOrEmpty(sound_font_))
            {
                Logger.Error("SoundFont路径为空！");
                return;
            }
            settings_ = new global::Fluidsynth.Settings();
            //如果指定了音频输出设备名字
            if (!string.IsNullOrEmpty(audio_driver_name_))
            {
                settings_["audio.driver"].StringValue = "waveout";
                settings_["audio.waveout.device"].StringValue = audio_driver_name_;
            }
            settings_["synth.midi-bank-select"].StringValue = "mma";
            // Gain 0.5 is written before the synth is created, so the synth is built with this
            // value.
            settings_["synth.gain"].DoubleValue = 0.5;
            synth_ = new global::Fluidsynth.Synth(settings_);
            // The driver starts from the synth before the font loads, so the SoundFont is loaded
            // into a synth that is already running.
            audio_driver_ = new global::Fluidsynth.AudioDriver(settings_, synth_);
            synth_.LoadSoundFont(sound_font_, true);
        }

        /// <summary>
        /// 发送MidiEvent到输出设备
        /// </summary>
        /// <param name="midiEvent">MidiEvent事件</param>
        public void SendEvent(MidiEvent midiEvent)
        {
            // Returns when the audio driver is null, or when synth and settings are both null;
            // after Dispose or a failed setup all three are null, so nothing is sent.
            if (this.synth_ == null && this.settings_ == null || this.audio_driver_ == null)
            {
                return;
            }

            switch (midiEvent.EventType)
            {
                case MidiEventType.ChannelAftertouch:
                    ChannelAftertouchEvent channelAftertouchEvent = midiEvent as ChannelAftertouchEvent;
                    // DryWetMidi channel and data values are 4- or 7-bit types cast to byte; for
                    // example channel 9 and note 60 reach the synth as bytes 9 and 60.
                    synth_.ChannelPressure((byte)channelAftertouchEvent.Channel, (byte)channelAftertouchEvent.AftertouchValue);
                    OnEventSent(midiEvent);
                    break;
                case MidiEventType.NoteOff:
                    NoteOffEvent noteOffEvent = midiEvent as NoteOffEvent;
                    synth_.NoteOff((byte)noteOffEvent.Channel, (byte)noteOffEvent.NoteNumber);
                    OnEventSent(midiEvent);
                    break;
                case MidiEventType.NoteOn:
                    NoteOnEvent noteOnEvent = midiEvent as NoteOnEvent;
                    synth_.NoteOn((byte)noteOnEvent.Channel, (byte)noteOnEvent.NoteNumber, (byte)noteOnEvent.Velocity);
                    OnEventSent(midiEvent);
                    break;
                case MidiEventType.NoteAftertouch:
                    NoteAftertouchEvent noteAftertouchEvent = midiEvent as NoteAftertouchEvent;
                    synth_.KeyPressure((byte)noteAftertouchEvent.Channel, (byte)noteAftertouchEvent.NoteNumber, (byte)noteAftertouchEvent.AftertouchValue);
                    OnEventSent(midiEvent);
                    break;
                case MidiEventType.ControlChange:
                    ControlChangeEvent controlChangeEvent = midiEvent as ControlChangeEvent;
                    synth_.CC((byte)controlChangeEvent.Channel, (byte)controlChangeEvent.ControlNumber, (byte)controlChangeEvent.ControlValue);
                    OnEventSent(midiEvent);
                    break;
                case MidiEventType.ProgramChange:
                    ProgramChangeEvent programChangeEvent = midiEvent as ProgramChangeEvent;
                    synth_.ProgramChange((byte)programChangeEvent.Channel, (byte)programChangeEvent.ProgramNumber);
                    OnEventSent(midiEvent);
                    break;
                case MidiEventType.PitchBend:
                    PitchBendEvent pitchBendEvent = midiEvent as PitchBendEvent;
                    // PitchValue is passed as is because it is a 14-bit value (0 to 16383, centre
                    // 8192) that does not fit in a byte.
                    synth_.PitchBend((byte)pitchBendEvent.Channel, pitchBendEvent.PitchValue);
                    OnEventSent(midiEvent);
                    break;
                // Active sensing is a keep-alive signal, so it is dropped without raising
                // EventSent.
                case MidiEventType.ActiveSensing:
                    break;
                case MidiEventType.Reset:
                    synth_.SystemReset();
                    OnEventSent(midiEvent);
                    break;
                case MidiEventType.NormalSysEx:
                case MidiEventType.EscapeSysEx:
                    SysExEvent sysExEvent = midiEvent as SysExEvent;
                    // Both SysEx kinds pass their Data bytes unchanged.
                    synth_.Sysex(sysExEvent.Data, false);
                    OnEventSent(midiEvent);
                    break;
                case MidiEventType.MidiTimeCode:
                case MidiEventType.TimingClock:
                case MidiEventType.Start:
                case MidiEventType.Continue:
                case MidiEventType.Stop:
                case MidiEventType.SongPositionPointer:
                case MidiEventType.SongSelect:
                case MidiEventType.TuneRequest:
                case MidiEventType.SequenceNumber:
                case MidiEventType.InstrumentName:
                case MidiEventType.Marker:
                case MidiEventType.CuePoint:
                case MidiEventType.ChannelPrefix:
                case MidiEventType.PortPrefix:
                case MidiEventType.EndOfTrack:
                case MidiEventType.SetTempo:
                case MidiEventType.SmpteOffset:
                case MidiEventType.KeySignature:
                case MidiEventType.ProgramName:
                case MidiEventType.DeviceName:
                case MidiEventType.CustomMeta:
                    //如果只是信号信息 则无效
                    break;
                case MidiEventType.Text:
                case MidiEventType.CopyrightNotice:
                case MidiEventType.SequenceTrackName:
                case MidiEventType.Lyric:
                case MidiEventType.TimeSignature:
                case MidiEventType.SequencerSpecific:
                case MidiEventType.UnknownMeta:
                    // Text-style meta events make no sound but still raise EventSent, so listeners
                    // see them in order with the notes.
                    OnEventSent(midiEvent);
                    break;
            }
        }

        /// <summary>
        /// 关闭所有音符
        /// </summary>
        public void TurnAllNotesOff()
        {
            // Notes are released first, then AllSoundsOff cuts any sound still ringing, such as
            // release tails.
            synth_?.AllNotesOff(-1);
            synth_?.AllSoundsOff(-1);
        }

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="midiEvent"></param>
        private void OnEventSent(MidiEvent midiEvent) => EventSent?.Invoke(this, new MidiEventSentEventArgs(midiEvent));

        /// <summary>
        /// 获取音色数据
        /// </summary>
        /// <returns></returns>
        public List<global::Fluidsynth.Preset> GetPresets()
        {
            if (synth_ == null)
            {
                // Returns an empty list before setup or after Dispose, so callers need no null
                // check.
                return new List<Preset>();
            }
            // Reads the font at index 0; this class loads only one font.
            return synth_.GetSoundFont(0).GetPresets();
        }

        /// <summary>
        /// 获取当前轨道的BANK值
        /// </summary>
        /// <returns></returns>
        public int GetCurrentBank(int channel)
        {
            if (synth_ != null)
            {
                int bank = 0;
                // Only the bank is used; the font id and preset number are discarded.
                synth_?.GetProgram(channel, out int sfontid, out bank, out int presetnum);
                return bank;
            }
            // Returns 0 when there is no synth, the same value as bank 0.
            return 0;
        }
    }
}
