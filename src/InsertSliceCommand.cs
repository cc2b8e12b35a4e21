/*
 * Undoable insertion of a time span. InsertSliceUtilities computes the whole new CommandData once,
 * in the constructor, and the change object records which of the tempo, item, volume and control
 * data it touched.
 */
namespace dalroren
{
    public class InsertSliceCommandChanged:CommandChange
    {
        public InsertSliceCommandChanged(bool tempo_map_changed, bool item_changed, bool volume_changed, bool control_changed)
        {
            TempoMapChanged = tempo_map_changed;
            ItemsChanged = item_changed;
            VolumeMapChanged = volume_changed;
            ControlMapChanged = control_changed;
        }
    }

    class InsertSliceCommand : BaseCommand
    {
        public bool HasChanged;

        CommandData pre_;
        CommandData current_;

        public InsertSliceCommand(CommandData pre, long start, long duration)
        {
            pre_ = pre.Clone();
            bool tempo_map_changed = false;
            bool item_changed = false;
            bool volume_map_changed = false;
            bool control_map_changed = false;
            current_ = InsertSliceUtilities.InsertSlice(pre_, start, duration, out tempo_map_changed, out item_changed, out volume_map_changed, out control_map_changed);
            Change = new InsertSliceCommandChanged(tempo_map_changed, item_changed, volume_map_changed, control_map_changed);
            // False when the insert altered none of the four parts.
            HasChanged = tempo_map_changed || item_changed || volume_map_changed || control_map_changed;
        }

        public override CommandData Execute(CommandData current)
        {
            // The current argument is not used: the precomputed result replaces whatever data is
            // passed in. Undo likewise returns the snapshot taken at construction.
            return current_;
        }

        public override CommandData Undo(CommandData current)
        {
            return pre_;
        }
    }
}
