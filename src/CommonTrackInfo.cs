/*
 * Volume and EQ settings of a track; a new instance starts at StereoVolume.Max with an empty EQ
 * program name.
 */
using dalroren.Player;

namespace dalroren
{
    public class CommonTrackInfo
    {
        public StereoVolume MasterVolume { get; set; } = StereoVolume.Max;

        public string EQProgram { get; set; } = string.Empty;
    }
}
