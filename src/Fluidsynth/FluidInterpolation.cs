/*
 * Sample interpolation modes; each value equals its order, for example FourthOrder is 4.
 */
namespace Fluidsynth
{
	public enum FluidInterpolation
	{
		None = 0,
		Linear,
		FourthOrder = 4,
		SeventhOrder = 7
	}
}
