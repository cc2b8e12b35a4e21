// Stand-in for NFluidsynth's setting entry: one named setting; a name FluidSynth does not know,
// or a value of the wrong type, throws FluidSynthInteropException.
namespace Fluidsynth
{
    public class SettingEntry
    {
        private readonly Settings settings_;
        private readonly string name_;

        internal SettingEntry(Settings settings, string name)
        {
            settings_ = settings;
            name_ = name;
        }

        public string StringValue
        {
            set => Utility.CheckReturnValue(LibFluidsynth.fluid_settings_setstr(settings_.Handle, name_, value));
        }

        public double DoubleValue
        {
            set => Utility.CheckReturnValue(LibFluidsynth.fluid_settings_setnum(settings_.Handle, name_, value));
        }
    }
}
