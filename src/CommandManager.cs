/*
 * Keeps the undo/redo history of a project as a list of commands, each of which maps one
 * CommandData snapshot to the next through Execute or Undo. Public edit methods look up the target
 * track in CurrentData and build a command from the old and new values. Most skip unchanged values
 * and log a warning when the track is missing. Every accepted command goes through AddCommd, which
 * either queues it inside an open Begin/EndCombinationCommands group or records it, runs it and
 * raises DataChanged with the old snapshot, the new snapshot and the command's Change.
 */
using Melanchall.DryWetMidi.Interaction;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dalroren
{
    public class CommandManager
    {
        #region Data

        /// <summary>
        /// A value of 0 or less turns off trimming of the history.
        /// </summary>
        public int MaxCommand { get; set; } = 200;

        #endregion

        #region Event
        public event OnDataChanged DataChanged;

        #endregion

        #region Property

        /// <summary>
        /// Undone steps stay in commands_ after current_command_ until a new command truncates
        /// them.
        /// </summary>
        public bool CanRedo => current_command_ < commands_.Count - 1;

        /// <summary>
        /// Index 0 holds the command that loaded the initial data, so requiring an index above 0
        /// keeps that first step from ever being undone.
        /// </summary>
        public bool CanUndo => current_command_ > 0 && current_command_ < commands_.Count;

        public long CurrentCommandID => current_command_ >= 0 && current_command_ < commands_.Count ? commands_[current_command_].ID: -1;

        /// <summary>
        /// CurrentData is still null here, so the seeding command goes from null to command_data
        /// and becomes history entry 0.
        /// </summary>
        public CommandManager(CommandData command_data)
        {
            commands_ = new List<BaseCommand>();
            current_command_ = -1;
            ResetCommandData(command_data, true);
        }

        /// <summary>
        /// Calls may nest. Only the outermost EndCombinationCommands turns the queued commands into
        /// one CombinationCommand, which is then undone and redone as a single step.
        /// </summary>
        public void BeginCombinationCommands()
        {
            ++combination_commands_depht_;
            if(combination_commands_ == null)
            {
                combination_commands_ = new List<BaseCommand>();
                combination_pre_data_ = CurrentData;
            }
        }

        /// <summary>
        /// Inside the group each queued command is applied to CurrentData at once, so the next one
        /// is built from the state it leaves; listeners hear of the group only here. A group with no
        /// edits records nothing.
        /// </summary>
        public void EndCombinationCommands()
        {
            --combination_commands_depht_;
            if(combination_commands_depht_ == 0 && combination_commands_ != null)
            {
                if (combination_commands_.Count > 0)
                {
                    CurrentData = combination_pre_data_;
                    AddCommdInternal(new CombinationCommand(combination_commands_));
                }
                combination_commands_ = null;
            }
        }

        public CommandData CurrentData
        {
            get;
            private set;
        }

        /// <summary>
        /// IDs keep growing across clears and trimming, so an ID is never reused during this
        /// manager's lifetime.
        /// </summary>
        private long AllocCommandID()
        {
            return ++max_command_id_;
        }

        private void AddCommdInternal(BaseCommand command)
        {
            // Adding after undo drops the redo branch. For example, with 5 commands and
            // current_command_ at 2, indices 3 and 4 are removed and the new command goes in at 3.
            if (commands_.Count > current_command_ + 1)
            {
                commands_.RemoveRange(current_command_ + 1, commands_.Count - current_command_ - 1);
            }
            command.ID = AllocCommandID();
            commands_.Add(command);
            ++current_command_;
            // Keeps at most MaxCommand entries. With 200, the 201st add leaves the index at 200,
            // so the index is set back to 199 and the oldest entry is removed.
            if (MaxCommand > 0 && current_command_ >= MaxCommand)
            {
                current_command_ = MaxCommand - 1;
                commands_.RemoveRange(0, commands_.Count - MaxCommand);
            }

            // The command is executed against the live snapshot only after it has been stored, and
            // listeners get both snapshots so they can compare them.
            var pre_data = CurrentData;
            CurrentData = command.Execute(CurrentData);
            DataChanged?.Invoke(pre_data, CurrentData, command.Change);
        }

        private void AddCommd(BaseCommand command)
        {
            if(combination_commands_ != null)
            {
                combination_commands_.Add(command);
                CurrentData = command.Execute(CurrentData);
            }
            else
            {
                AddCommdInternal(command);
            }

        }

        #endregion

        #region Operation

        /// <summary>
        /// Replacing the notes and, when it differs, the pitch curve are recorded as one step.
        /// Returns false without recording anything when no singer track has track_id.
        /// </summary>
        public bool ResetSingerItems(string track_id, List<BeatItem> item_list,
            SortedList<double, double> modifys, SortedList<double, double> modify_ranges)
        {
            var commands = new List<BaseCommand>();
            for (int k = 0; k < CurrentData.SingerTracks.Count; ++k)
            {
                if (CurrentData.SingerTracks[k].TrackID == track_id)
                {
                    commands.Add(new BeatItemsCommand(track_id, CurrentData.SingerTracks[k].Items, item_list));

                    TonePonits np = new TonePonits(modifys, null, modify_ranges);
                    if (!np.Equals(CurrentData.SingerTracks[k].Tone))
                    {
                        commands.Add(new ToneCommand(track_id, CurrentData.SingerTracks[k].Tone, np));
                    }
                    AddCommd(new CombinationCommand(commands));
                    return true;
                }
            }
            return false;
        }

        public bool SortTracks(Dictionary<string, int> sort_map)
        {
            var pre = CurrentData.GetTracksSortMap();
            // A map whose key count differs from the current track count is rejected with false.
            // Any other map is recorded as a sort step.
            if (pre.Keys.Count() != sort_map.Keys.Count())
            {
                return false;
            }
            if(object.ReferenceEquals(sort_map, pre))
            {
                return true;
            }
            AddCommd(new SortTrackCommand(pre, sort_map));
            return true;
        }

        /// <summary>
        /// The tempo change and the note replacement are recorded as one step. The track can be a
        /// singer or MIDI track. If no track matches, the tempo command is discarded too and only a
        /// warning is logged.
        /// </summary>
        public void ResetItems(string track_id, List<BeatItem> item_list, TempoMap tempo_map)
        {
            var commands = new List<BaseCommand>();
            commands.Add(new TempoMapCommand(CurrentData.TempoMap, tempo_map));
            foreach (BeatItemsTrack item in CurrentData.BeatItemsTracks)
            {
                if (item.TrackID == track_id)
                {
                    commands.Add( new BeatItemsCommand(track_id, item.Items, item_list));
                    AddCommd(new CombinationCommand(commands));
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }

        /// <summary>
        /// With clear, the whole history is dropped and the replacement becomes the new entry 0,
        /// which cannot be undone. Without clear, it is appended as an ordinary undoable step.
        /// </summary>
        public void ResetCommandData(CommandData data, bool clear)
        {
            if (clear)
            {
                commands_.Clear();
                current_command_ = -1;
            }
            AddCommd(new BaseCommand(CurrentData, data));
        }

        public void SetTonePonits(string track_id, SortedList<double, double> modifys, SortedList<double, double> modify_ranges)
        {
            foreach (var item in CurrentData.SingerTracks)
            {
                if (item.TrackID == track_id)
                {

                    TonePonits np = new TonePonits(modifys, null, modify_ranges);
                    if (!np.Equals(item.Tone))
                    {
                        AddCommd(new ToneCommand(track_id, item.Tone, np));
                    }
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);

        }

        /// <summary>
        /// A path that is already present makes this return null and record nothing. Otherwise the
        /// new track starts at zero offset and its track_id is returned. The old list is kept as it
        /// is for undo, and the change goes into a clone.
        /// </summary>
        public string AddAccompaniment(string track_id, string path)
        {
            foreach (var item in CurrentData.Accompaniments)
            {
                if (item.Path == path)
                {
                    return null;
                }
            }

            var pre = CurrentData.Accompaniments;
            var current = pre.Clone();
            current.Add(new AccompanimentInfo(track_id, path, System.TimeSpan.Zero));
            AddCommd(new AccompanimentCommand(pre, current));
            return track_id;
        }

        public bool RemoveAccompaniment(string id)
        {
            foreach (var item in CurrentData.Accompaniments)
            {
                if (item.TrackID == id)
                {
                    AccompanimentList pre = CurrentData.Accompaniments;
                    AccompanimentList current = pre.Clone();
                    // Removes every entry with this ID, not just the first one found.
                    current.RemoveAll(s => { return s.TrackID == item.TrackID; });
                    AddCommd(new AccompanimentCommand(pre, current));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// MIDITrackCommand takes the tracks to add first and the track to remove second. Adding
        /// passes null as the second argument, and RemoveMIDITrack passes null as the first.
        /// </summary>
        public void AddMIDITracks(List<MIDITrack> tracks)
        {
            AddCommd(new MIDITrackCommand(tracks, null));
        }

        public void AddSingerTrack(SingerTrack track)
        {
            if (track == null)
                return;

            List<SingerTrack> list = new List<SingerTrack>();
            list.Add(track);
            AddCommd(new SingerTrackCommand(list, null));

        }

        public void SetMIDITrackProgram(string track_id, int bank, byte program)
        {
            foreach (var item in CurrentData.MIDITracks)
            {
                if (item.TrackID == track_id)
                {
                    if (item.Bank != bank || item.Program != program)
                    {
                        AddCommd(new SetTrackProgramCommand(track_id, item.Bank, item.Program, bank, program));
                    }
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }

        /// <summary>
        /// A new name or a singer of another template is recorded. For tracks that are not singer
        /// tracks, the old singer info is recorded as null.
        /// </summary>
        public void SetTrackInfo(string track_id, string singer_name, SingerInfo singer_info)
        {
            foreach (var item in CurrentData.AllTracks)
            {
                if (item.TrackID == track_id)
                {
                    if (item.Name != singer_name || (item as SingerTrack)?.SingerInfo?.TemplateID != singer_info?.TemplateID)
                    {
                        AddCommd(new SetTrackNameCommand(track_id, item.Name, (item as SingerTrack)?.SingerInfo, singer_name, singer_info));
                    }
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }

        /// <summary>
        /// Unlike the other setters, this one has no equality check, so every call records a step.
        /// </summary>
        public void SetAIAssistInfo(string track_id, AIAssistInfo info)
        {
            foreach (var item in CurrentData.SingerTracks)
            {
                if (item.TrackID == track_id)
                {
                    AddCommd(new AIAssistInfoCommand(track_id, item.AIAssistInfo, info));
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }

        public void RemoveMIDITrack(string track_id)
        {
            foreach (var item in CurrentData.MIDITracks)
            {
                if (item.TrackID == track_id)
                {
                    AddCommd(new MIDITrackCommand(null, item.Clone()));
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }

        public void RemoveSingerTrack(string track_id)
        {
            foreach (var item in CurrentData.SingerTracks)
            {
                if (item.TrackID == track_id)
                {

                    AddCommd(new SingerTrackCommand(null, item.Clone()));
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }

        public void AddBeatItem(string track_id, BeatItem item)
        {
            var items = new List<BeatItem>();
            items.Add(item);
            AddBeatItems(track_id, items);
        }

        public void AddBeatItems(string track_id, List<BeatItem> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }
            foreach (var item in CurrentData.BeatItemsTracks)
            {
                if (item.TrackID == track_id)
                {
                    // ToList gives the command its own list, so later changes the caller makes to
                    // items do not alter the recorded step.
                    AddCommd(new BeatItemsCommand(track_id, items.ToList(), null, null));
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
            return;
        }

        public void RemoveBeatItem(string track_id, int id)
        {
            List<int> ids = new List<int>();
            ids.Add(id);
            RemoveBeatItems(track_id, ids);
        }

        public void RemoveBeatItems(string track_id, List<int> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            foreach (BeatItemsTrack item in CurrentData.BeatItemsTracks)
            {
                if (item.TrackID == track_id)
                {
                    // IDs not present in the track are ignored, and nothing is recorded when none
                    // match.
                    var removed = item.Items.Where(s => { return ids.Contains(s.ID); }).ToList();
                    if (removed.Count > 0)
                    {
                        AddCommd(new BeatItemsCommand(track_id, null, removed, null));
                    }
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }

        public void ModifyItem(string track_id, BeatItem item)
        {
            var items = new List<BeatItem>();
            items.Add(item);
            ModifyItems(track_id, items);

        }

        public void ModifyItems(string track_id, List<BeatItem> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }
            foreach (BeatItemsTrack ttrack in CurrentData.BeatItemsTracks)
            {
                if (ttrack.TrackID == track_id)
                {
                    var pre_items = ttrack.Items;

                    // Maps each stored item to its replacement. Items whose ID is not in the
                    // track, or that are equal to the stored one, are left out, and nothing is
                    // recorded when none remain.
                    Dictionary<BeatItem, BeatItem> modify_map = new Dictionary<BeatItem, BeatItem>();

                    for (int i = 0; i < items.Count; ++i)
                    {
                        var index = pre_items.FindIndex((item) => { return item.ID == items[i].ID; });
                        if (index >= 0)
                        {
                            if (!pre_items[index].Equals(items[i]))
                            {
                                modify_map.Add(pre_items[index], items[i]);
                            }
                        }
                    }

                    if (modify_map.Count > 0)
                    {
                        AddCommd(new BeatItemsCommand(track_id, null, null, modify_map));
                    }
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
            return;
        }

        public void SetTempoMap(TempoMap temp_map)
        {
            if (temp_map == null)
            {
                return;
            }
            AddCommd(new TempoMapCommand(CurrentData.TempoMap, temp_map));
        }

        /// <summary>
        /// Returns quietly both when the settings are equal and when no track matches. No warning
        /// is logged in either case.
        /// </summary>
        public void SetKeyboard(string track_id, KeyboardSettings keyboard)
        {
            if (keyboard == null)
            {
                return;
            }
            foreach (BeatItemsTrack track in CurrentData.BeatItemsTracks)
            {
                if(track.TrackID == track_id && !track.Keyboard.Equals(keyboard))
                {
                    AddCommd(new KeyboardSettingsCommand(track_id, track.Keyboard, keyboard));
                    return;
                }
            }
        }

        public void SetAccompanimentOffset(string track_id, TimeSpan offset)
        {
            AccompanimentList pre = CurrentData.Accompaniments;
            // The offset is changed in the clone so that pre still holds the old offset for undo.
            // An unchanged offset records nothing.
            AccompanimentList current = pre.Clone();

            foreach (AccompanimentInfo track in current)
            {
                if (track.TrackID == track_id)
                {
                    if (track.Offset == offset)
                    {
                        return;
                    }
                    track.Offset = offset;
                    AddCommd(new AccompanimentCommand( pre, current));
                    return;
                }
            }

            Logger.Warn("找不到音轨{0}", track_id);
        }


        public void SetControlMap(string track_id, ControlMap control_map)
        {
            if (control_map == null)
            {
                return;
            }
            foreach (MIDITrack track in CurrentData.MIDITracks)
            {
                if (track.TrackID == track_id)
                {
                    if (track.ControlMap == control_map)
                    {
                        return;
                    }

                    AddCommd(new ControlMapCommand(track_id, track.ControlMap, control_map));
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }

        public void SetVolumeMap(string track_id, VolumeMap volume_map)
        {
            if (volume_map == null)
            {
                return;
            }
            foreach (SingerTrack track in CurrentData.SingerTracks)
            {
                if (track.TrackID == track_id)
                {
                    if (track.Volume == volume_map)
                    {
                        return;
                    }

                    AddCommd(new VolumeMapCommand(track_id, track.Volume, volume_map));
                    return;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id);
        }
        /// <summary>
        /// The command computes its own effect from the current snapshot, and a slice that would
        /// change nothing is not recorded.
        /// </summary>
        public void InsertSlice(long start, long duration)
        {
            var cmd = new InsertSliceCommand(CurrentData, start, duration);
            if (!cmd.HasChanged)
            {
                return;
            }
            AddCommd(cmd);
        }

        public void DeleteSlice(long start, long duration)
        {
            // Deletion reuses the insert command with a negated length. For example,
            // DeleteSlice(960, 480) builds InsertSliceCommand(data, 960, -480).
            var cmd = new InsertSliceCommand(CurrentData, start, -duration);
            if (!cmd.HasChanged)
            {
                return;
            }
            AddCommd(cmd);
        }

        /// <summary>
        /// Undoes the command at the current index and then moves back one. Entry 0 is never
        /// undone.
        /// </summary>
        public void Undo()
        {
            if (current_command_ > 0 && current_command_ < commands_.Count)
            {
                var pre_data = CurrentData;
                var command = commands_[current_command_];
                CurrentData = command.Undo(CurrentData);
                --current_command_;
                DataChanged?.Invoke(pre_data, CurrentData, command.Change);
            }
        }
        /// <summary>
        /// Moves forward first, then runs the command at the new index. This mirrors Undo, so the
        /// same command is redone.
        /// </summary>
        public void Redo()
        {
            if (current_command_ < commands_.Count - 1)
            {
                var pre_data = CurrentData;
                ++current_command_;
                var command = commands_[current_command_];
                CurrentData = command.Execute(CurrentData);
                DataChanged?.Invoke(pre_data, CurrentData, command.Change);
            }
        }

        #endregion

        #region Internal

        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private List<BaseCommand> commands_ = new List<BaseCommand>();
        /// <summary>
        /// Nesting depth of open Begin/EndCombinationCommands calls. combination_commands_ is
        /// non-null only while a group is open.
        /// </summary>
        private long combination_commands_depht_ = 0;
        private List<BaseCommand> combination_commands_;
        private CommandData combination_pre_data_;
        /// <summary>
        /// Index of the last applied command, or -1 when the history is empty.
        /// </summary>
        private int current_command_ = -1;
        private long max_command_id_ = 0;

        #endregion
    }
}
