/*
 * The events that MusicScoreFile raises, with the signatures of their handlers in MainWindow, MainWindowModel,
 * PlaybackControl and SingerTrackHeader.
 */
using dalroren.Player;
using Melanchall.DryWetMidi.Interaction;
using System.Collections.Generic;

namespace dalroren
{
    /// <summary>
    /// Handlers get the project data from before and after one change, together with what changed,
    /// so they can compare the two states.
    /// </summary>
    public delegate void OnDataChanged(CommandData pre, CommandData current, CommandChange change);

    public delegate void OnProjectPathChanged(string path);

    public delegate void DataStateChanged();

    public delegate void SettingsChanged(ProjectSetting setting);

    public delegate void TrackVolumeChanged(string track_id, StereoVolume volume);

    public delegate void TrackEQChanged(string track_id, string eq_program);

    /// <summary>
    /// Carries the notes read from a MIDI file and the file's tempo map, for the track named by
    /// track_id.
    /// </summary>
    public delegate void OnLoadedMIDI(string track_id, string path, List<BeatItem> item_list, TempoMap tempo_map);

    public delegate void OnNewProject();

    public delegate void OnNewProjectLoaded();

    public delegate void OnImportedMIDI(string path);
}
