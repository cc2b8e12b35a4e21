// Stand-in for NFluidsynth's SoundFont: a font loaded in a Synth, which keeps owning it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Fluidsynth
{
    public class SoundFont : FluidsynthObject
    {
        protected internal SoundFont(IntPtr handle)
            : base(handle)
        {
        }

        public List<Preset> GetPresets()
        {
            List<Preset> presets = new List<Preset>();
            LibFluidsynth.fluid_sfont_iteration_start(Handle);
            IntPtr preset;
            while ((preset = LibFluidsynth.fluid_sfont_iteration_next(Handle)) != IntPtr.Zero)
            {
                presets.Add(new Preset
                {
                    Bank = LibFluidsynth.fluid_preset_get_banknum(preset),
                    Num = LibFluidsynth.fluid_preset_get_num(preset),
                    Name = Marshal.PtrToStringAnsi(LibFluidsynth.fluid_preset_get_name(preset)),
                });
            }
            return presets;
        }
    }
}
