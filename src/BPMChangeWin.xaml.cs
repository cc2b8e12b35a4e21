/*
 * Two dialogs for entering a change at a bar and beat position: one takes a beat count and a note
 * length, the other takes a speed. NoteSelectInfo supplies the name and value pairs for the
 * note-length combo. Callers construct a dialog and then call InitData to load the current values.
 */
using dalroren.CommonControl;
using System;
using System.Timers;
using System.Windows;

namespace dalroren
{
    public class NoteSelectInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public partial class new_beat_info : dalroren.CommonControl.KForm
    {
        public new_beat_info()
        {
            InitializeComponent();

            System.Collections.Generic.List<NoteSelectInfo> list = new System.Collections.Generic.List<NoteSelectInfo>();
            // The list holds powers of two in ascending order, so each item's index is the base-2
            // logarithm of its value; InitData depends on this order.
            list.Add(new NoteSelectInfo() { Name = "1", Value = "1" });
            list.Add(new NoteSelectInfo() { Name = "2", Value = "2" });
            list.Add(new NoteSelectInfo() { Name = "4", Value = "4" });
            list.Add(new NoteSelectInfo() { Name = "8", Value = "8" });
            list.Add(new NoteSelectInfo() { Name = "16", Value = "16" });
            list.Add(new NoteSelectInfo() { Name = "32", Value = "32" });

            node_combo.ItemsSource = list;
            node_combo.DisplayMemberPath = "Name";
            node_combo.SelectedValuePath = "Value";
            // Index 2 is the "4" entry, so a fresh dialog starts at a quarter-note denominator.
            node_combo.SelectedIndex = 2;
        }

        public void InitData(long bar,long numerator,long nenominator)
        {
            bar_edit.Value = (int)bar;
            beat_edit.Value = (int)numerator;
            // The combo index is the base-2 logarithm of the denominator, truncated to int; for
            // example, 4 gives 2 and selects "4".
            node_combo.SelectedIndex = (int)Math.Log((double)nenominator, 2);
        }
    }

    public partial class new_speed_info : dalroren.CommonControl.KForm
    {
        public new_speed_info()
        {
            InitializeComponent();
        }

        public void InitData(long bar, long beat, double speed)
        {
            bar_edit.Value = (int)bar;
            beat_edit.Value = (int)beat;

            speed_edit.Value = speed;
        }
    }
}
