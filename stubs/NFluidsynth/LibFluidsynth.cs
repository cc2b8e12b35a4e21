// Stand-in for NFluidsynth's native binding: P/Invoke into Debian's libfluidsynth (package libfluidsynth3).
using System;
using System.Runtime.InteropServices;

namespace Fluidsynth
{
    /// <summary>
    /// Declares only the entry points the other stubs call; NFluidsynth's binding also covers calls
    /// this one lacks, such as those of the sequencer and the MIDI driver.
    /// </summary>
    internal static class LibFluidsynth
    {
        /// <summary>
        /// Bound by this Linux file name only, so the first call throws DllNotFoundException where
        /// that library is absent.
        /// </summary>
        private const string Lib = "libfluidsynth.so.3";

        [DllImport(Lib)]
        public static extern IntPtr new_fluid_settings();

        [DllImport(Lib)]
        public static extern void delete_fluid_settings(IntPtr settings);

        [DllImport(Lib)]
        public static extern int fluid_settings_setstr(IntPtr settings, string name, string value);

        [DllImport(Lib)]
        public static extern int fluid_settings_setnum(IntPtr settings, string name, double value);

        [DllImport(Lib)]
        public static extern IntPtr new_fluid_synth(IntPtr settings);

        [DllImport(Lib)]
        public static extern void delete_fluid_synth(IntPtr synth);

        [DllImport(Lib)]
        public static extern int fluid_synth_sfload(IntPtr synth, string filename, int reset_presets);

        [DllImport(Lib)]
        public static extern IntPtr fluid_synth_get_sfont(IntPtr synth, uint index);

        [DllImport(Lib)]
        public static extern int fluid_synth_noteon(IntPtr synth, int chan, int key, int vel);

        [DllImport(Lib)]
        public static extern int fluid_synth_noteoff(IntPtr synth, int chan, int key);

        [DllImport(Lib)]
        public static extern int fluid_synth_cc(IntPtr synth, int chan, int ctrl, int val);

        [DllImport(Lib)]
        public static extern int fluid_synth_program_change(IntPtr synth, int chan, int program);

        [DllImport(Lib)]
        public static extern int fluid_synth_pitch_bend(IntPtr synth, int chan, int val);

        [DllImport(Lib)]
        public static extern int fluid_synth_channel_pressure(IntPtr synth, int chan, int val);

        [DllImport(Lib)]
        public static extern int fluid_synth_key_pressure(IntPtr synth, int chan, int key, int val);

        [DllImport(Lib)]
        public static extern int fluid_synth_system_reset(IntPtr synth);

        [DllImport(Lib)]
        public static extern int fluid_synth_sysex(IntPtr synth, byte[] data, int len, IntPtr response,
            IntPtr response_len, IntPtr handled, int dryrun);

        [DllImport(Lib)]
        public static extern int fluid_synth_all_notes_off(IntPtr synth, int chan);

        [DllImport(Lib)]
        public static extern int fluid_synth_all_sounds_off(IntPtr synth, int chan);

        [DllImport(Lib)]
        public static extern int fluid_synth_get_program(IntPtr synth, int chan, out int sfont_id,
            out int bank_num, out int preset_num);

        [DllImport(Lib)]
        public static extern IntPtr new_fluid_audio_driver(IntPtr settings, IntPtr synth);

        [DllImport(Lib)]
        public static extern void delete_fluid_audio_driver(IntPtr driver);

        [DllImport(Lib)]
        public static extern void fluid_sfont_iteration_start(IntPtr sfont);

        [DllImport(Lib)]
        public static extern IntPtr fluid_sfont_iteration_next(IntPtr sfont);

        [DllImport(Lib)]
        public static extern IntPtr fluid_preset_get_name(IntPtr preset);

        [DllImport(Lib)]
        public static extern int fluid_preset_get_banknum(IntPtr preset);

        [DllImport(Lib)]
        public static extern int fluid_preset_get_num(IntPtr preset);

        [DllImport(Lib)]
        public static extern IntPtr new_fluid_player(IntPtr synth);

        [DllImport(Lib)]
        public static extern void delete_fluid_player(IntPtr player);

        [DllImport(Lib)]
        public static extern int fluid_player_add(IntPtr player, string midifile);

        [DllImport(Lib)]
        public static extern int fluid_player_play(IntPtr player);

        [DllImport(Lib)]
        public static extern int fluid_player_get_status(IntPtr player);

        [DllImport(Lib)]
        public static extern IntPtr new_fluid_file_renderer(IntPtr synth);

        [DllImport(Lib)]
        public static extern void delete_fluid_file_renderer(IntPtr renderer);

        [DllImport(Lib)]
        public static extern int fluid_file_renderer_process_block(IntPtr renderer);
    }
}
