// Stand-in for NFluidsynth's FluidSynthInteropException: a FluidSynth call failed.
using System;

namespace Fluidsynth
{
    public class FluidSynthInteropException : Exception
    {
        public FluidSynthInteropException()
            : base("A FluidSynth call failed.")
        {
        }

        public FluidSynthInteropException(string message)
            : base(message)
        {
        }
    }
}
