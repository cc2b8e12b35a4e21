/*
 * Defines undoable commands that each take the current CommandData and return the resulting one,
 * paired with a CommandChange that flags which parts of the project they touched. BaseCommand
 * swaps whole stored snapshots, AccompanimentCommand swaps the accompaniment list, and
 * BeatItemsCommand edits the item list of one singer or MIDI track. CombinationCommand chains
 * other commands, running them forward in order and undoing them in reverse. The change flags of
 * combined commands are OR-merged through reflection over boolean properties.
 */
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace dalroren
{
    #region 修改状态
    /// <summary>
    /// Change flags for the parts of the project a command touched; setters are protected, so each
    /// subclass sets its own flags in its constructor.
    /// </summary>
    public class CommandChange
    {
        public bool ItemsChanged { get; protected set; }
        public bool TempoMapChanged { get; protected set; }
        public bool AccompanimentChanged { get; protected set; }
        public bool SingerTrackChanged { get; protected set; }
        public bool MIDITrackChanged { get; protected set; }
        public bool ToneChanged { get; protected set; }
        public bool VolumeMapChanged { get; protected set; }
        public bool ControlMapChanged { get; protected set; }
        public bool TrackProgramChanged { get; protected set; }
        public bool AIAssistInfoChanged { get; protected set; }
        public bool KeyboardSettingsChanged { get; protected set; }
        public bool TrackNameChanged { get; protected set; }
        public bool TrackSortIndexChanged { get; protected set; }

        /// <summary>
        /// True when any kind of track list changed; the name, sort-index and program flags are not
        /// counted here.
        /// </summary>
        public bool IsTrackChanged()
        {
            return AccompanimentChanged || SingerTrackChanged || MIDITrackChanged;
        }

        /// <summary>
        /// Sets every public bool property by reflection on the runtime type, so any new bool
        /// property, including one declared in a subclass, is covered without editing this method.
        /// </summary>
        protected void SetAllChanged()
        {
            foreach (var prop in GetType().GetProperties())
            {
                if (prop.PropertyType == typeof(bool))
                {
                    prop.SetValue(this, true);
                }
            }
        }

        /// <summary>
        /// OR-combines each bool property of other into this object, so a flag stays set once any
        /// merged change set it; for example {Items} merged with {TempoMap} leaves both true. A
        /// null other is ignored.
        /// </summary>
        protected void Merge(CommandChange other)
        {
            if (other == null)
            {
                return;
            }
            foreach (var prop in GetType().GetProperties())
            {
                if (prop.PropertyType == typeof(bool))
                {
                    prop.SetValue(this, (bool)prop.GetValue(this) | (bool)prop.GetValue(other));
                }
            }
        }
    }
    #endregion

    #region 歌曲伴奏有变化
    public class CommandAccompanimentChanged : CommandChange
    {
        public CommandAccompanimentChanged()
        {
            this.AccompanimentChanged = true;
        }
    }

    /// <summary>
    /// Keeps the before and after accompaniment lists; Execute applies the after list and Undo the
    /// before list onto the data passed in via CloneWithAccompaniment.
    /// </summary>
    internal class AccompanimentCommand : BaseCommand
    {
        private AccompanimentList pre_;
        private AccompanimentList current_;
        public AccompanimentCommand(AccompanimentList pre, AccompanimentList current)
        {
            this.pre_ = pre.Clone();
            this.current_ = current.Clone();
            Change = new CommandAccompanimentChanged();
        }

        public override CommandData Execute(CommandData current)
        {
            return current.CloneWithAccompaniment(current_);
        }
        public override CommandData Undo(CommandData current)
        {
            return current.CloneWithAccompaniment(pre_);
        }
    }
    #endregion 

    #region 全部改变
    public class CommandAllChanged : CommandChange
    {
        public CommandAllChanged()
        {
            SetAllChanged();
        }
    }

    
    /// <summary>
    /// Snapshot command: Execute and Undo ignore the data passed in and return the stored after or
    /// before CommandData whole. The two-argument constructor marks everything changed because a
    /// whole-snapshot swap can touch any part; the parameterless one leaves Change null for
    /// subclasses to set.
    /// </summary>
    public class BaseCommand
    {
        private CommandData pre_;
        private CommandData current_;
        public long ID { get; set; }

        public CommandChange Change { get; protected set; }

        public BaseCommand() { }
        public BaseCommand(CommandData pre, CommandData current)
        {
            pre_ = pre;
            current_ = current;
            Change = new CommandAllChanged();
        }

        public virtual CommandData Execute(CommandData current)
        {
            return current_;
        }

        public virtual CommandData Undo(CommandData current)
        {
            return pre_;
        }
    }
    #endregion  就是将当前的改成和之前一模一样的

    #region 歌声中的歌词BeatItem改变
    public class CommandItemsChanged : CommandChange
    {
        public CommandItemsChanged()
        {
            this.ItemsChanged = true;
        }
    }
    /// <summary>
    /// Edits the BeatItem list of the track whose TrackID matches, in one of two modes: full
    /// replacement with before and after lists, or a delta of added, deleted and modified items
    /// matched by ID.
    /// </summary>
    internal class BeatItemsCommand : BaseCommand
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private string track_id_;
        private List<BeatItem> add_;
        private List<BeatItem> del_;
        private List<BeatItem> pre_;
        private List<BeatItem> current_;
        private Dictionary<BeatItem, BeatItem> modify_;
        /// <summary>
        /// Delta mode: modify maps each old item (key) to its replacement (value); the three
        /// collections are held by reference, not copied.
        /// </summary>
        public BeatItemsCommand(string track_id, List<BeatItem> add, List<BeatItem> del, Dictionary<BeatItem, BeatItem> modify)
        {
            this.track_id_ = track_id;
            this.add_ = add;
            this.del_ = del;
            this.modify_ = modify;
            Change = new CommandItemsChanged();
        }
        /// <summary>
        /// Snapshot mode: ToList builds new lists so later adds or removes on the caller's lists do
        /// not reach this command; the BeatItem objects themselves are shared.
        /// </summary>
        public BeatItemsCommand(string track_id, List<BeatItem> pre, List<BeatItem> current)
        {
            this.track_id_ = track_id;
            this.pre_ = pre.ToList();
            this.current_ = current.ToList();
            Change = new CommandItemsChanged();
        }

        /// <summary>
        /// Snapshot mode wins when current_ is set. Otherwise the delta runs as add, then delete by
        /// ID, then replace by ID: with items [A1,B2], add [C3], del [B2] and modify {A1→A1'}, the
        /// list goes [A1,B2,C3], then [A1,C3], then [A1',C3].
        /// </summary>
        private void Execute(List<BeatItem> items)
        {
            if (current_ != null)
            {
                items.Clear();
                items.AddRange(current_);
                return;
            }
            if (add_ != null && add_.Count > 0)
            {
                items.AddRange(add_);
            }
            if (del_ != null && del_.Count > 0)
            {
                items.RemoveAll(s =>
                {
                    foreach (var d in del_)
                    {
                        if (d.ID == s.ID)
                        {
                            return true;
                        }
                    }
                    return false;
                });
            }
            if (modify_ != null)
            {
                foreach (var kv in modify_)
                {
                    // The lookup uses the replacement's ID, so a replacement is expected to keep
                    // the old item's ID; an ID not found in the list is skipped without notice.
                    int index = items.FindIndex(item => item.ID == kv.Value.ID);
                    if (index >= 0)
                    {
                        items[index] = kv.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Edits a clone rather than current. Singer tracks are searched before MIDI tracks and
        /// only the first track with a matching ID is edited; if none matches, a warning is logged
        /// and the unedited clone is returned.
        /// </summary>
        public override CommandData Execute(CommandData current)
        {
            var res = current.Clone();
            foreach (var t in res.SingerTracks)
            {
                if (t.TrackID == track_id_)
                {
                    Execute(t.Items);
                    return res;
                }
            }
            foreach (var t in res.MIDITracks)
            {
                if (t.TrackID == track_id_)
                {
                    Execute(t.Items);
                    return res;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id_);
            return res;
        }

        /// <summary>
        /// Reverses the delta in the opposite order: re-append deleted items, remove added ones by
        /// ID, then put each key back at its ID. Tracing the Execute example, [A1',C3] becomes
        /// [A1',C3,B2], then [A1',B2], then [A1,B2]; re-added items always go to the end of the
        /// list.
        /// </summary>
        private void Undo(List<BeatItem> items)
        {
            if (pre_ != null)
            {
                items.Clear();
                items.AddRange(pre_);
                return;
            }
            if (del_ != null && del_.Count > 0)
            {
                items.AddRange(del_);
            }
            if (add_ != null && add_.Count > 0)
            {
                items.RemoveAll(s =>
                {
                    foreach (var d in add_)
                    {
                        if (d.ID == s.ID)
                        {
                            return true;
                        }
                    }
                    return false;
                });
            }
            if (modify_ != null)
            {
                foreach (var kv in modify_)
                {
                    int index = items.FindIndex(item => item.ID == kv.Key.ID);
                    if (index >= 0)
                    {
                        items[index] = kv.Key;
                    }
                }
            }
        }

        public override CommandData Undo(CommandData current)
        {
            var res = current.Clone();
            foreach (var t in res.SingerTracks)
            {
                if (t.TrackID == track_id_)
                {
                    Undo(t.Items);
                    return res;
                }
            }
            foreach (var t in res.MIDITracks)
            {
                if (t.TrackID == track_id_)
                {
                    Undo(t.Items);
                    return res;
                }
            }
            Logger.Warn("找不到音轨{0}", track_id_);
            return res;
        }
    }
    #endregion  歌声中的歌词BeatItem改变

    #region 命令组合修改状态
    /// <summary>
    /// Derives from CommandItemsChanged, so ItemsChanged is already true before every sub-command's
    /// flags are OR-merged in; a null list leaves only that flag set.
    /// </summary>
    public class CombinationCommandChanged : CommandItemsChanged
    {
        public CombinationCommandChanged(List<BaseCommand> commands)
        {
            if (commands != null)
            {
                foreach (var cmd in commands)
                {
                    Merge(cmd.Change);
                }
            }
        }
    }
    #endregion

    #region 一般只用于回撤的组合命令
    /// <summary>
    /// Groups commands into one step. Execute feeds each sub-command the previous result in list
    /// order, and Undo walks them in reverse so each Undo sees the state its own Execute produced:
    /// for [a,b], Execute gives b(a(x)) and Undo gives a.Undo(b.Undo(y)).
    /// </summary>
    internal class CombinationCommand : BaseCommand
    {
        private List<BaseCommand> commands_;
        public CombinationCommand(List<BaseCommand> commands)
        {
            this.commands_ = commands;
            Change = new CombinationCommandChanged(commands);
        }
        public override CommandData Execute(CommandData current)
        {
            var res = current.Clone();
            if (commands_ == null)
            {
                return res;
            }
            foreach (var c in commands_)
            {
                res = c.Execute(res);
            }
            return res;
        }
        public override CommandData Undo(CommandData current)
        {
            var res = current.Clone();
            if (commands_ == null)
            {
                return res;
            }
            // Enumerable.Reverse is called explicitly because commands_.Reverse() would bind to
            // List<T>.Reverse, which reverses the stored list in place and returns nothing.
            foreach (var c in Enumerable.Reverse(commands_))
            {
                res = c.Undo(res);
            }
            return res;
        }
    }
    #endregion
}
