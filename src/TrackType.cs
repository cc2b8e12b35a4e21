/*
 * Kinds of track: a singer's vocal track, a MIDI instrument track, and an accompaniment audio track.
 */
namespace dalroren
{
    public enum TrackType
    {
        Singer,
        MIDI,
        Accompaniment
    }
}
