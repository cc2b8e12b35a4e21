// Stand-in for NFluidsynth's Player: a fluid_player_t that plays MIDI files into a Synth.
using System;

namespace Fluidsynth
{
    /// <summary>
    /// NFluidsynth's Player also offers Stop, Join and more; this stub has none of them.
    /// </summary>
    public class Player : FluidsynthObject
    {
        public Player(Synth synth)
            : base(LibFluidsynth.new_fluid_player(synth.Handle))
        {
        }

        public void Add(string midifile)
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_player_add(Handle, midifile));
        }

        public void Play()
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_player_play(Handle));
        }

        public FluidPlayerStatus Status => (FluidPlayerStatus)LibFluidsynth.fluid_player_get_status(Handle);

        protected override void Release(IntPtr handle)
        {
            LibFluidsynth.delete_fluid_player(handle);
        }
    }
}
