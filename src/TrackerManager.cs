/*
 * Keeps an observable Track list in step with a source sequence of BaseTrackInfo, so bound views
 * update through change notifications instead of being rebuilt. UpdateTracks drops entries whose
 * ID has gone, adds new IDs, then reorders by the source SortIndex and renumbers the entries 0, 1,
 * 2 and so on. The existing Track instances are reused throughout.
 */
using dalroren;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace dalroren
{
    public class TrackerManager
    {
        public static MusicScoreFile CurrentFile { get; set; }
        public ObservableCollection<Track> Tracks { get; set; } = new ObservableCollection<Track>();
        public TrackerManager()
        {
        }

        public void UpdateTracks(IEnumerable<BaseTrackInfo> tracks)
        {
            int index = 0;
            while (index < Tracks.Count)
            {
                // Where is lazy, so Count and First each run the filter again over the source; a
                // source that can only be enumerated once would not survive this.
                var filtered_tracks = tracks.Where(c => c.TrackID == Tracks[index].TrackID);
                if (filtered_tracks.Count() == 0)
                {
                    // index is not advanced here because the next entry has just shifted into this
                    // slot.
                    Tracks.RemoveAt(index);
                }
                else
                {
                    Tracks[index].SortIndex = filtered_tracks.First().SortIndex;
                    index++;
                }
            }

            foreach (BaseTrackInfo track in tracks)
            {
                // The check runs against the growing Tracks, so an ID that appears twice in the
                // source is added only once.
                if (Tracks.Where(c => c.TrackID == track.TrackID).Count() == 0)
                {
                    Tracks.Add(new Track(track.Type, track.TrackID, track.Name)
                    {
                        SortIndex = track.SortIndex
                    });
                }
            }

            // OrderBy is stable, so entries with equal SortIndex keep their current relative
            // order.
            var list = Tracks.OrderBy(e => e.SortIndex).ToList();

            for (int i = 0; i < list.Count(); i++)
            {
                // Move keeps the same instances and raises move notifications. Renumbering makes
                // the indexes contiguous: source values 5, 2 and 9 end up ordered as 2, 5, 9 and
                // renumbered to 0, 1, 2.
                Tracks.Move(Tracks.IndexOf(list[i]), i);
                Tracks[i].SortIndex = i;
            }
        }
    }
}
