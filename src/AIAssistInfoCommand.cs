/*
 * Undoable change that swaps the AIAssistInfo of one singer track, found by track ID, between a
 * before and an after snapshot. Execute and Undo each work on a clone of the passed CommandData
 * and return it. The change object sets only AIAssistInfoChanged.
 */
namespace dalroren
{
    public class CommandAIAssistInfoChanged : CommandChange
    {
        public CommandAIAssistInfoChanged()
        {
            AIAssistInfoChanged = true;
        }
    }

    class AIAssistInfoCommand : BaseCommand
    {
        string track_id_;
        AIAssistInfo pre_;
        AIAssistInfo current_;

        public AIAssistInfoCommand(string track_id, AIAssistInfo pre, AIAssistInfo current)
        {
            track_id_ = track_id;
            // Snapshots are cloned here, so later edits to the caller's objects do not reach this
            // command; a null argument is kept as null.
            pre_ = pre?.Clone();
            current_ = current?.Clone();
            Change = new CommandAIAssistInfoChanged();
        }
        public override CommandData Execute(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach (SingerTrack t in ret.SingerTracks)
            {
                if (t.TrackID == track_id_)
                {
                    t.AIAssistInfo = current_;
                    return ret;
                }
            }
            // When no singer track has this ID, the clone is returned with nothing changed.
            return ret;
        }

        public override CommandData Undo(CommandData current)
        {
            CommandData ret = current.Clone();
            foreach (SingerTrack t in ret.SingerTracks)
            {
                if (t.TrackID == track_id_)
                {
                    t.AIAssistInfo = pre_;
                    return ret;
                }
            }
            return ret;
        }
    }
}
