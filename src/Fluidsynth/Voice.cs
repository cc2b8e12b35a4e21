/*
 * Holds a native voice handle by passing it straight to FluidsynthObject, and can only be created
 * from its own assembly or a subclass.
 */
using System;

namespace Fluidsynth
{
    public class Voice : FluidsynthObject
    {
        protected internal Voice(IntPtr handle)
            : base(handle)
        {
        }
    }
}
