/*
 * Undoable volume-curve edit for one singer track found by ID. The before and after maps are
 * cloned at construction. Execute and Undo clone the command data and copy the after or before
 * points into the first matching track's Volume through ReplaceValues. Without a match, the clone
 * is returned as is.
 */
namespace dalroren
{
    public class CommandVolumeMapChanged : CommandChange
    {
        public CommandVolumeMapChanged()
        {
            VolumeMapChanged = true;
        }
    }

    class VolumeMapCommand : BaseCommand
    {
        string track_id_;
        VolumeMap pre_;
        VolumeMap current_;
        public VolumeMapCommand(string track_id, VolumeMap pre, VolumeMap current)
        {
            track_id_ = track_id;
            // Both maps must be non-null, because Clone is called on them directly.
            pre_ = pre.Clone();
            current_ = current.Clone();
            Change = new CommandVolumeMapChanged();
        }
        public override CommandData Execute(CommandData current)
        {
            var cmd = current.Clone();
            foreach (var track in cmd.SingerTracks)
            {
                if (track.TrackID == track_id_)
                {
                    // ReplaceValues copies the points and line type into the track's existing map,
                    // so the stored snapshot itself is never handed out.
                    track.Volume.ReplaceValues(current_);
                    return cmd;
                }
            }
            return cmd;
        }

        public override CommandData Undo(CommandData current)
        {
            var cmd = current.Clone();
            foreach (var track in cmd.SingerTracks)
            {
                if (track.TrackID == track_id_)
                {
                    track.Volume.ReplaceValues(pre_);
                    return cmd;
                }
            }
            return cmd;
        }
    }
}
