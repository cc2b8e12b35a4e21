/*
 * Playback states of the MIDI player: ready, playing or done.
 */
namespace Fluidsynth
{
	public enum FluidPlayerStatus
	{
		Ready,
		Playing,
		Done
	}
}
