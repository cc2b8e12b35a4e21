/*
 * Undoable tempo-map edit. The before and after maps are captured at construction. Execute and
 * Undo each return a copy of the command data holding the after or before map, flagged as a
 * tempo-map change.
 */
using Melanchall.DryWetMidi.Interaction;

namespace dalroren
{
    public class CommandTempoMapChanged : CommandChange
    {
        public CommandTempoMapChanged()
        {
            TempoMapChanged = true;
        }
    }

    class TempoMapCommand : BaseCommand
    {
        TempoMap pre_;
        TempoMap current_;

        public TempoMapCommand(TempoMap pre, TempoMap current)
        {
            // Cloning here keeps the stored snapshots unaffected by later edits to the caller's
            // maps.
            pre_ = pre.Clone();
            current_ = current.Clone();
            Change = new CommandTempoMapChanged();
        }

        public override CommandData Execute(CommandData current)
        {
            return current.CloneWithTempoMap(current_);
        }

        public override CommandData Undo(CommandData current)
        {
            return current.CloneWithTempoMap(pre_);
        }
    }
}
