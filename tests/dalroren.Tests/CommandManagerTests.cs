/*
 * Drives CommandManager through undo groups and track sorting, reading the results from
 * CurrentData, CanUndo and the DataChanged event. Each test starts from its own manager over empty
 * track lists and the default tempo map, so no state passes between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Interaction;
using Xunit;

namespace dalroren.Tests
{
    // Only accompaniment edits: singer and MIDI tracks reach WPF types that Mono lacks.
    public class CommandManagerTests
    {
        private static CommandManager NewManager()
        {
            return new CommandManager(new CommandData(new SingerTrackList(), TempoMap.Default, new AccompanimentList(), new MIDITrackList()));
        }

        [Fact]
        public void AnEmptyGroupRecordsNoStep()
        {
            var manager = NewManager();
            int changes = 0;
            // Counts every DataChanged raise, whatever its arguments, so a group that records
            // nothing must raise none.
            manager.DataChanged += (pre, current, change) => changes++;

            manager.BeginCombinationCommands();
            manager.EndCombinationCommands();

            Assert.False(manager.CanUndo);
            Assert.Equal(0, changes);
        }

        [Fact]
        public void AGroupBuildsEachEditOnTheOneBeforeAndUndoesThemAsOneStep()
        {
            var manager = NewManager();

            manager.BeginCombinationCommands();
            // Inside the group, the offset edit finds a1 only because it builds on the data the
            // add left.
            manager.AddAccompaniment("a1", "song.wav");
            manager.SetAccompanimentOffset("a1", TimeSpan.FromSeconds(2));
            manager.EndCombinationCommands();

            Assert.Equal(TimeSpan.FromSeconds(2), Assert.Single(manager.CurrentData.Accompaniments).Offset);
            // One Undo removes both edits, and CanUndo turning false shows the group was stored as
            // a single step.
            manager.Undo();
            Assert.Empty(manager.CurrentData.Accompaniments);
            Assert.False(manager.CanUndo);
            // Redo reapplies the whole group, bringing back a1 with its 2 s offset.
            manager.Redo();
            Assert.Equal(TimeSpan.FromSeconds(2), Assert.Single(manager.CurrentData.Accompaniments).Offset);
        }

        [Fact]
        public void TheTrackOrderOutlivesTheNextEdit()
        {
            var manager = NewManager();
            manager.AddAccompaniment("a1", "one.wav");
            manager.AddAccompaniment("a2", "two.wav");
            // The values are positions, so a2 (0) sorts ahead of a1 (1).
            manager.SortTracks(new Dictionary<string, int> { { "a1", 1 }, { "a2", 0 } });

            // An unrelated edit after the sort must keep that order and not fall back to the order
            // of adding.
            manager.SetAccompanimentOffset("a1", TimeSpan.FromSeconds(1));

            Assert.Equal(new[] { "a2", "a1" }, manager.CurrentData.AllTracksSorted.Select(t => t.TrackID));
        }
    }
}
