/*
 * Turns native FluidSynth return codes into exceptions and turns managed delegates into function
 * pointers that native code can call back through.
 */
using System;
using System.Runtime.InteropServices;

namespace Fluidsynth
{
    internal static class Utility
    {
        public static void CheckReturnValue(int value)
        {
            // Zero is the only success code, so 1 and -1 both throw, and the exception is built
            // without the code that caused it.
            if (value != 0)
            {
                throw new FluidSynthInteropException();
            }
        }
        /// <summary>
        /// Used internally in client code for making a delegate ready for efficient
        /// P/Invoke.
        /// </summary>
        /// <typeparam name="T">Input and output delegate type.</typeparam>
        /// <param name="input">Test delegate.</param>
        /// <param name="output">Test delegate, output as the same as input.</param>
        /// <returns>Command delegate pointer.</returns>
        public static IntPtr PassDelegatePointer<T>(T input, out T output) where T : Delegate
        {
            // Keep a copy to make sure the runtime doesn't garbage collect
            // this thing.
            output = input;

            // Get the address of the delegate for passing to the native
            // code.
            return Marshal.GetFunctionPointerForDelegate(output);
        }
    }
}
