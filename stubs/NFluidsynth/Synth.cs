// Stand-in for NFluidsynth's Synth: a fluid_synth_t built from Settings, taking MIDI messages and
// SoundFonts.
using System;

namespace Fluidsynth
{
    public class Synth : FluidsynthObject
    {
        public Synth(Settings settings)
            : base(LibFluidsynth.new_fluid_synth(settings.Handle))
        {
        }

        // Returns the id FluidSynth gives the loaded font.
        public int LoadSoundFont(string filename, bool resetPresets)
        {
            int id = LibFluidsynth.fluid_synth_sfload(Handle, filename, resetPresets ? 1 : 0);
            if (id < 0)
            {
                throw new FluidSynthInteropException("Could not load SoundFont " + filename + ".");
            }
            return id;
        }

        // Index 0 is the font loaded last.
        public SoundFont GetSoundFont(int index)
        {
            IntPtr sfont = LibFluidsynth.fluid_synth_get_sfont(Handle, (uint)index);
            if (sfont == IntPtr.Zero)
            {
                throw new FluidSynthInteropException("No SoundFont at index " + index + ".");
            }
            return new SoundFont(sfont);
        }

        // FluidSynth answers a failure to a note-off that finds no sounding note and to a note-on
        // on a channel without an instrument, both routine in a MIDI stream, so note results are
        // not checked.
        public void NoteOn(int channel, int key, int velocity)
        {
            LibFluidsynth.fluid_synth_noteon(Handle, channel, key, velocity);
        }

        public void NoteOff(int channel, int key)
        {
            LibFluidsynth.fluid_synth_noteoff(Handle, channel, key);
        }

        public void CC(int channel, int control, int value)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_cc(Handle, channel, control, value));
        }

        public void ProgramChange(int channel, int program)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_program_change(Handle, channel, program));
        }

        // value is the 14-bit bend, 8192 at the centre.
        public void PitchBend(int channel, int value)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_pitch_bend(Handle, channel, value));
        }

        public void ChannelPressure(int channel, int value)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_channel_pressure(Handle, channel, value));
        }

        public void KeyPressure(int channel, int key, int value)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_key_pressure(Handle, channel, key, value));
        }

        public void SystemReset()
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_system_reset(Handle));
        }

        // data is the message body without the leading 0xF0; no response is asked for.
        public void Sysex(byte[] data, bool dryrun)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_sysex(Handle, data, data.Length, IntPtr.Zero,
                IntPtr.Zero, IntPtr.Zero, dryrun ? 1 : 0));
        }

        // A channel of -1 means every channel.
        public void AllNotesOff(int channel)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_all_notes_off(Handle, channel));
        }

        public void AllSoundsOff(int channel)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_all_sounds_off(Handle, channel));
        }

        public void GetProgram(int channel, out int soundFontId, out int bank, out int preset)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_synth_get_program(Handle, channel, out soundFontId,
                out bank, out preset));
        }

        protected override void Release(IntPtr handle)
        {
            LibFluidsynth.delete_fluid_synth(handle);
        }
    }
}
