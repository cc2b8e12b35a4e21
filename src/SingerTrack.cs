/*
 * Singer track that adds pitch points, a volume map, AI assist info and singer info to a beat-item
 * track. Also defines a list that clones each track, and an undoable command that adds several
 * tracks and/or removes one track by ID. Execute and Undo each work on current.Clone() and return
 * it. The change object raises both the singer-track and the keyboard-settings flags.
 */
using Melanchall.DryWetMidi.Common;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace dalroren
{
    /// <summary>
    /// 人声音轨
    /// </summary>
    public class SingerTrack : BeatItemsTrack
    {
        public TonePonits Tone { get; set; }
        public VolumeMap Volume { get; private set; }
        public AIAssistInfo AIAssistInfo { get; set; }
        public SingerInfo SingerInfo { get; private set; }

        public SingerTrack(TonePonits tone, List<BeatItem> items, KeyboardSettings keybard, string id, string name, VolumeMap volume, AIAssistInfo ai_assist_info, SingerInfo singer_info)
            : base(items, keybard, TrackType.Singer, id, name)
        {
            Tone = tone;
            Items = items;
            Volume = volume;
            AIAssistInfo = ai_assist_info;
            SingerInfo = singer_info;
        }

        public SingerTrack Clone()
        {
            // ToList copies the list but not the BeatItem objects, so the clone shares items with
            // this track.
            return Clone(Items.ToList());
        }

        public void SetSingerInfo(SingerInfo singer_info)
        {
            SingerInfo = singer_info;
        }

        public SingerTrack Clone(List<BeatItem> items)
        {
            // Tone, AIAssistInfo and SingerInfo may be null and stay null, while Keyboard and
            // Volume are cloned without a check. TrackID, irrevocable_ and SortIndex carry over,
            // so the commands below still find the clone by ID.
            return new SingerTrack(Tone?.Clone(), items, Keyboard.Clone(), TrackID, Name, Volume.Clone(), AIAssistInfo?.Clone(), SingerInfo?.Clone())
            {
                irrevocable_ = irrevocable_,
                SortIndex = SortIndex
            };
        }
    }

    public class SingerTrackList : List<SingerTrack>
    {
        public SingerTrackList Clone()
        {
            var list = new SingerTrackList();
            foreach (SingerTrack track in this)
            {
                list.Add(track.Clone());
            }
            return list;
        }
    }

    public class CommandSingerTracksChanged : CommandChange
    {
        public CommandSingerTracksChanged()
        {
            SingerTrackChanged = true;
            KeyboardSettingsChanged = true;  //演奏时，绘制的按键是根据这个属性来确定的
        }
    }
    class SingerTrackCommand : BaseCommand
    {
        List<SingerTrack> add_;
        SingerTrack del_;
        public SingerTrackCommand(List<SingerTrack> add, SingerTrack del)
        {
            // The tracks are stored as given, not cloned, so Execute inserts these exact
            // instances.
            add_ = add;
            del_ = del;
            Change = new CommandSingerTracksChanged();
        }

        public override CommandData Execute(CommandData current)
        {
            var cmd = current.Clone();
            if (add_ != null)
            {
                foreach (SingerTrack track in add_)
                {
                    cmd.SingerTracks.Add(track);
                }
            }
            if (del_ != null)
            {
                // Every track sharing the removed track's ID is deleted, not just the first.
                cmd.SingerTracks.RemoveAll(s => s.TrackID == del_.TrackID);
            }
            return cmd;
        }

        public override CommandData Undo(CommandData current)
        {
            var cmd = current.Clone();
            if (del_ != null)
            {
                // Undo appends the removed track at the end of the list rather than at its old
                // position, then removes each added track by ID.
                cmd.SingerTracks.Add(del_);
            }
            if (add_ != null)
            {
                foreach (SingerTrack track in add_)
                {
                    cmd.SingerTracks.RemoveAll(s => s.TrackID == track.TrackID);
                }
            }
            return cmd;
        }
    }
}
