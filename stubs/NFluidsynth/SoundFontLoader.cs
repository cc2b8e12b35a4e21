// Stand-in for NFluidsynth's SoundFontLoader: the handle of a SoundFont loader handed to the loader delegates in src/Fluidsynth;
// nothing in the program creates one.
using System;

namespace Fluidsynth
{
    public class SoundFontLoader : FluidsynthObject
    {
        protected internal SoundFontLoader(IntPtr handle)
            : base(handle)
        {
        }
    }
}
