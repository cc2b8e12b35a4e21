/*
 * Wraps an inner velocity-editing surface and turns mouse input on itself into velocity edits.
 * Pressing the left button captures the mouse and applies that point, moving with the button held
 * keeps applying points, and releasing it frees the capture. The model and render rectangle are
 * passed through to the inner surface, and data refreshes are skipped while the control is hidden.
 */
using System.Runtime.CompilerServices;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using dalroren.model;

namespace dalroren.components
{
    /// <summary>
    /// 声音的编辑器，用于调动力度
    /// </summary>
    public partial class VelocityEditer : UserControl
    {
        public VelocityEditer()
        {
            InitializeComponent();
        }

        private void edit_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Cross;
        }

        private void edit_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        private void edit_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Points are taken relative to this control, not the inner surface.
                Point point = e.GetPosition(this);
                edit.UpdateVelocity(point);
            }
        }


        public void SetRenderRect(Rect rect)
        {
            // The current visibility is passed along with the rectangle, so the surface knows
            // whether it is shown when its area changes.
            edit.SetRenderRect(rect, Visibility == Visibility.Visible);
        }

        public void FreshData()
        {
            if (Visibility == Visibility.Visible)
            {
                edit.FreshData();
            }
        }

        public void SetModel(MusicGridModel model)
        {
            edit.model = model;
        }

        /// <summary>
        /// Capturing the mouse keeps move events arriving while the button is held, even after the
        /// pointer leaves the control, so a drag keeps editing past its edges.
        /// </summary>
        private void velocity_edit_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as VelocityEditer)?.CaptureMouse();
            Point point = e.GetPosition(this);
            edit.UpdateVelocity(point);
        }

        private void velocity_edit_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (sender as VelocityEditer)?.ReleaseMouseCapture();
        }
    }
}
