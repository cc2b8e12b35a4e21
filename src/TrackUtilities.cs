/*
 * What the track headers, the control bar and the project export show of a track: its singer, its
 * picture, its display name and the instrument of a MIDI track.
 */
using dalroren.Instruments;

namespace dalroren
{
    public static class TrackUtilities
    {
        const string AccompanimentImage = "/dalroren;component/Resources/accompaniment.svg";

        /// <summary>
        /// The singer the track carries, or the built-in singer of its name.
        /// </summary>
        public static SingerInfo GetSingerInfo(BaseTrackInfo track)
        {
            return (track as SingerTrack)?.SingerInfo ?? SingerList.Get().GetSinger(track.Name);
        }

        /// <summary>
        /// The instrument of a MIDI track; null for other tracks.
        /// </summary>
        public static string GetInstrumentName(BaseTrackInfo track)
        {
            return track is MIDITrack midi ? InstrumentNames.GetName(midi.Program) : null;
        }

        public static string GetTrackImage(BaseTrackInfo track)
        {
            switch (track.Type)
            {
                case TrackType.Singer:
                    return GetSingerInfo(track).image;
                case TrackType.MIDI:
                    return SingerList.Get().GetMidiSinger("MIDI").image;
                default:
                    return AccompanimentImage;
            }
        }

        public static string GetTrackDisplayName(BaseTrackInfo track)
        {
            switch (track.Type)
            {
                case TrackType.Singer:
                    return GetSingerInfo(track).DisplayName ?? track.Name;
                case TrackType.MIDI:
                    return GetInstrumentName(track);
                default:
                    return track.Name;
            }
        }
    }
}
