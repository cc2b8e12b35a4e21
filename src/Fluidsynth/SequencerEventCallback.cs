/*
 * Callback that receives a SequencerEvent along with its uint time value.
 */
namespace Fluidsynth
{
	public delegate void SequencerEventCallback(uint time, SequencerEvent @event);
}
