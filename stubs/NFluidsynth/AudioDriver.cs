// Stand-in for NFluidsynth's AudioDriver: plays a Synth on the device the settings name; where
// FluidSynth cannot open one, construction throws FluidSynthInteropException.
using System;

namespace Fluidsynth
{
    public class AudioDriver : FluidsynthObject
    {
        public AudioDriver(Settings settings, Synth synth)
            : base(LibFluidsynth.new_fluid_audio_driver(settings.Handle, synth.Handle))
        {
        }

        protected override void Release(IntPtr handle)
        {
            LibFluidsynth.delete_fluid_audio_driver(handle);
        }
    }
}
