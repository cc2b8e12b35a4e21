/*
 * Delegate that takes a SoundFontLoader and a file name and returns a SoundFont.
 */
namespace Fluidsynth
{
	public delegate SoundFont SoundFontLoaderLoadDelegate(SoundFontLoader loader, string filename);
}
