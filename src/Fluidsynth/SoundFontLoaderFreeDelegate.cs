/*
 * Delegate that takes a SoundFontLoader and returns a SoundFont.
 */
namespace Fluidsynth
{
	public delegate SoundFont SoundFontLoaderFreeDelegate(SoundFontLoader loader);
}
