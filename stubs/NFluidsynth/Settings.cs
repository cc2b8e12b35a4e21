// Stand-in for NFluidsynth's Settings: a fluid_settings_t, whose entries are set through the
// indexer, as settings["synth.gain"].DoubleValue = 0.5.
using System;

namespace Fluidsynth
{
    public class Settings : FluidsynthObject
    {
        public Settings()
            : base(LibFluidsynth.new_fluid_settings())
        {
        }

        public SettingEntry this[string name] => new SettingEntry(this, name);

        protected override void Release(IntPtr handle)
        {
            LibFluidsynth.delete_fluid_settings(handle);
        }
    }
}
