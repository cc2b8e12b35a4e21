// Stand-in for NFluidsynth's FluidsynthObject: holds a native handle; subclasses that own theirs
// free it in Release.
using System;

namespace Fluidsynth
{
    public abstract class FluidsynthObject : IDisposable
    {
        private IntPtr handle_;

        protected FluidsynthObject(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                throw new FluidSynthInteropException("FluidSynth could not create the " + GetType().Name + ".");
            }
            handle_ = handle;
        }

        protected internal IntPtr Handle
        {
            get
            {
                if (handle_ == IntPtr.Zero)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return handle_;
            }
        }

        public void Dispose()
        {
            if (handle_ != IntPtr.Zero)
            {
                Release(handle_);
                handle_ = IntPtr.Zero;
            }
        }

        protected virtual void Release(IntPtr handle)
        {
        }
    }
}
