/*
 * Undoable reordering of tracks. Each track's SortIndex is set from a map keyed by track ID: the
 * new map on Execute and the old map on Undo.
 */
using System.Collections.Generic;

namespace dalroren
{
    public class SortTrackCommandCommandChanged : CommandChange
    {
        public SortTrackCommandCommandChanged()
        {
            TrackSortIndexChanged = true;
        }
    }

    class SortTrackCommand : BaseCommand
    {
        IDictionary<string, int> pre_sort_map_;
        IDictionary<string, int> current_sort_map_;

        public SortTrackCommand(IDictionary<string, int> pre_sort_map, IDictionary<string, int> current_sort_map)
        {
            // The maps are kept by reference. Every track in AllTracks needs an entry in each map,
            // or the indexer throws KeyNotFoundException.
            pre_sort_map_ = pre_sort_map;
            current_sort_map_ = current_sort_map;
            Change = new SortTrackCommandCommandChanged();
        }

        public override CommandData Execute(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach (BaseTrackInfo t in ret.AllTracks)
            {
                 // Only SortIndex changes; the order of the lists themselves is left as it is.
                 t.SetSortIndex(current_sort_map_[t.TrackID]);
            }
            return ret;
        }

        public override CommandData Undo(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach (BaseTrackInfo t in ret.AllTracks)
            {
                 t.SetSortIndex(pre_sort_map_[t.TrackID]);
            }
            return ret;
        }
    }
}
