/*
 * Holds one snapshot of the project: singer, MIDI and backing tracks plus the shared tempo map.
 * The Clone variants build a new snapshot that takes some parts as given and deep-copies the rest
 * through their own Clone methods, so an edit never mutates the snapshot it started from.
 * CompareBeatItems diffs two note lists by ID. The track views and lookups search the three lists
 * in a fixed order: singer, MIDI, then backing tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Interaction;

namespace dalroren
{
    public class CommandData
    {
        /// <summary>
        /// Matches items by ID. For example, pre IDs {1,2,3} and current {2 (changed), 3, 4} give
        /// add [4], modify [2] and del [1]. Equal items land in no list. del comes out in ascending
        /// ID order because pres is a SortedList. Duplicate IDs in pre make SortedList.Add throw. A
        /// second current item with an ID already matched is reported as added, because the first
        /// match removed that ID.
        /// </summary>
        public static void CompareBeatItems(List<BeatItem> pre, List<BeatItem> current, out List<BeatItem> add, out List<BeatItem> del, out List<BeatItem> modify)
        {
            SortedList<int, BeatItem> pres = new SortedList<int, BeatItem>();
            foreach (var item in pre)
            {
                pres.Add(item.ID, item);
            }
            add = new List<BeatItem>();
            del = new List<BeatItem>();
            modify = new List<BeatItem>();
            foreach (var item in current)
            {
                BeatItem pre_item = default(BeatItem);
                if (!pres.TryGetValue(item.ID, out pre_item))
                {
                    add.Add(item);
                }
                else
                {
                    if (!item.Equals(pre_item))
                    {
                        modify.Add(item);
                    }
                    // Removing matched IDs leaves only the ones missing from current, which the
                    // final loop reports as deleted.
                    pres.Remove(item.ID);
                }
            }
            foreach (var item in pres)
            {
                del.Add(item.Value);
            }
        }

        public SingerTrackList SingerTracks { get; }

        public TempoMap TempoMap { get; }

        public AccompanimentList Accompaniments { get; }

        public MIDITrackList MIDITracks { get; }

        /// <summary>
        /// Re-evaluated on every enumeration, so it always reflects the lists as they are at that
        /// moment.
        /// </summary>
        public IEnumerable<BaseTrackInfo> AllTracks
        {
            get { return SingerTracks.Concat<BaseTrackInfo>(MIDITracks).Concat(Accompaniments); }
        }

        public IEnumerable<BaseTrackInfo> AllTracksSorted
        {
            get { return AllTracks.OrderBy(t => t.SortIndex); }
        }

        /// <summary>
        /// The elements are BeatItemsTrack instances typed as BaseTrackInfo, which is why callers
        /// cast them in their foreach loops.
        /// </summary>
        public IEnumerable<BaseTrackInfo> BeatItemsTracks
        {
            get { return SingerTracks.Concat<BeatItemsTrack>(MIDITracks); }
        }

        public Dictionary<string, int> GetTracksSortMap()
        {
            Dictionary<string, int> sort_map = new Dictionary<string, int>();
            // If two tracks share a TrackID, the later one in AllTracks order wins.
            foreach (var item in AllTracks)
            {
                sort_map[item.TrackID] = item.SortIndex;
            }
            return sort_map;
        }

        public const int Version = 2;

        public CommandData Clone()
        {
            return new CommandData(SingerTracks.Clone(), TempoMap.Clone(), Accompaniments.Clone(), MIDITracks.Clone());
        }

        /// <summary>
        /// The passed-in parts become part of the new snapshot as they are, without copying, so the
        /// caller must not keep modifying them. Only the parts not passed in are cloned. The same
        /// holds for the other Clone and Create overloads.
        /// </summary>
        public CommandData Clone(SingerTrackList items, TempoMap tempo_map)
        {
            return new CommandData(items, tempo_map, Accompaniments.Clone(), MIDITracks.Clone());
        }

        public CommandData CloneWithItems(SingerTrackList items)
        {
            return new CommandData(items, TempoMap.Clone(), Accompaniments.Clone(), MIDITracks.Clone());
        }

        public CommandData CloneWithTempoMap(TempoMap tempo_map)
        {
            return new CommandData(SingerTracks.Clone(), tempo_map, Accompaniments.Clone(), MIDITracks.Clone());
        }

        public CommandData CloneWithAccompaniment(AccompanimentList accompaniment)
        {
            return new CommandData(SingerTracks.Clone(), TempoMap.Clone(), accompaniment, MIDITracks.Clone());
        }

        public CommandData Create(SingerTrackList items, TempoMap tempo_map, AccompanimentList accompaniment)
        {
            return new CommandData(items, tempo_map, accompaniment, MIDITracks.Clone());
        }

        public BaseTrackInfo GetTrack(string id)
        {
            foreach (var item in AllTracks)
            {
                if (item.TrackID == id)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Channel 9 is zero-based, which is General MIDI channel 10, the percussion channel.
        /// Returns false both for melodic tracks and for IDs that are not MIDI tracks.
        /// </summary>
        public bool IsPercussionMIDITrack(string id)
        {
            foreach (var item in MIDITracks)
            {
                if (item.TrackID == id)
                {
                    return item.Channel == 9;
                }
            }
            return false;
        }

        public CommandData(SingerTrackList items, TempoMap tempo_map, AccompanimentList accompaniment, MIDITrackList midi_tracks)
        {
            SingerTracks = items;
            TempoMap = tempo_map;
            Accompaniments = accompaniment;
            MIDITracks = midi_tracks;
        }
    }
}
