/*
 * Waveform choices for the synthesizer's chorus modulation: sine or triangle.
 */
namespace Fluidsynth
{
	public enum FluidChorusMod
	{
		Sine,
		Triangle
	}
}
