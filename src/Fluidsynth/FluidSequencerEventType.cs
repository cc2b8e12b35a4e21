/*
 * Kinds of sequencer events, numbered from 0 in declaration order, so Note is 0 and Unregistering
 * is 22.
 */
namespace Fluidsynth
{
	public enum FluidSequencerEventType
	{
		Note,
		NoteOn,
		NoteOff,
		AllSoundsOff,
		AllNotesOff,
		BankSelect,
		ProgramChange,
		ProgramSelect,
		PitchBend,
		PitchWheelSensitivity,
		Modulation,
		Sustain,
		ControlChange,
		Pan,
		Volume,
		ReverbSend,
		ChorusSend,
		Timer,
		AnyControlChange,
		ChannelPressure,
		KeyPressure,
		SystemReset,
		Unregistering
	}
}
