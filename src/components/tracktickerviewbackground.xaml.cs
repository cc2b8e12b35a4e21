/*
 * Holds the ruler (TrackTickerBar) and the grid (TrackTickerView) and passes both the same tempo
 * map, so each draws from the same time signatures; its own OnRender adds nothing beyond the base
 * drawing.
 */
using Melanchall.DryWetMidi.Interaction;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    /// <summary>
    /// TrackTickerViewBackground.xaml 的交互逻辑
    /// </summary>
    public partial class TrackTickerViewBackground : UserControl
    {
        private Melanchall.DryWetMidi.Interaction.TempoMap tempo_map;
        public TrackTickerViewBackground()
        {
            InitializeComponent();
        }
        internal void SetTempoMap(Melanchall.DryWetMidi.Interaction.TempoMap tempo_map)
        {
            this.tempo_map = tempo_map;
            // Each child stores the map and invalidates itself, so both redraw on their next
            // render pass.
            this.TrackTickerBar.SetTempoMap(tempo_map);
            this.TrackTickerView.SetTempoMap(tempo_map);
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            double target_width = ActualWidth;
            double target_height = ActualHeight;
        }
    }
}
