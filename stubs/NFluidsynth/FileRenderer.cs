// Stand-in for NFluidsynth's FileRenderer: a fluid_file_renderer_t that writes a Synth's output to
// the file the settings name ("audio.file.name"), one block per call.
using System;

namespace Fluidsynth
{
    public class FileRenderer : FluidsynthObject
    {
        public FileRenderer(Synth synth)
            : base(LibFluidsynth.new_fluid_file_renderer(synth.Handle))
        {
        }

        public void ProcessBlock()
        {
            Utility.CheckReturnValue(LibFluidsynth.fluid_file_renderer_process_block(Handle));
        }

        protected override void Release(IntPtr handle)
        {
            LibFluidsynth.delete_fluid_file_renderer(handle);
        }
    }
}
