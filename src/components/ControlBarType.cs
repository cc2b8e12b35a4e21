namespace dalroren.components
{
    /// <summary>
    /// What the control bar shows: no track, a singer track or a MIDI track.
    /// </summary>
    public enum ControlBarType
    {
        Normal,
        Singer,
        MIDI
    }

    /// <summary>
    /// What a MusicInfoEditer of the title bar edits.
    /// </summary>
    public enum MusicInfoType
    {
        tempo,
        time_signature
    }
}
