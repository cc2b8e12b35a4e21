/*
 * Flag bits describing settings; FileName and OptionList reuse the values 1 and 2.
 */
using System;

namespace Fluidsynth
{
	[Flags]
	public enum FluidHint
	{
		BoundedBelow = 1,
		BoundedAbove = 2,
		Toggled = 4,
		SampleRate = 8,
		Logarithmic = 0x10,
		Integer = 0x20,
		FileName = 1,
		OptionList = 2
	}
}
