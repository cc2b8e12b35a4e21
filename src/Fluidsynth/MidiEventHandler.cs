/*
 * Callback that receives a MidiEvent and returns an int result.
 */
namespace Fluidsynth
{
	public delegate int MidiEventHandler(MidiEvent evt);
}
