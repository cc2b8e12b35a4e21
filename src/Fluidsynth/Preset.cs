/*
 * Instrument preset identified by bank and number, with a name.
 */
namespace Fluidsynth
{
	public struct Preset
	{
		public int Bank;

		public int Num;

		public string Name;
	}
}
