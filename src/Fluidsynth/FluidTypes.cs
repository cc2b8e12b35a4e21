/*
 * Setting value types; NoType is -1, and the rest count up from 0.
 */
namespace Fluidsynth
{
	public enum FluidTypes
	{
		NoType = -1,
		NumericType,
		IntegerType,
		StringType,
		SetType
	}
}
