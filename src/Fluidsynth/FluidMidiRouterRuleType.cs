/*
 * MIDI router rule kinds; TotalCount, 6, is the number of kinds.
 */
namespace Fluidsynth
{
	public enum FluidMidiRouterRuleType
	{
		Note,
		CC,
		ProgramChange,
		PitchBend,
		ChannelPressure,
		KeyPressure,
		TotalCount
	}
}
