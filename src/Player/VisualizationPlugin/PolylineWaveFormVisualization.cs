/*
 * A visualization plugin that shows a PolylineWaveFormControl, passes each min/max level report to
 * it and ignores FFT results.
 */
using NAudio.Dsp;
using dalroren.Player.TestView;

namespace dalroren.Player.VisualizationPlugin {
    class PolylineWaveFormVisualization: IVisualizationPlugin {
        readonly PolylineWaveFormControl polylineWaveFormControl = new PolylineWaveFormControl();

        public string Name => "Polyline WaveForm Visualization";

        public object Content => polylineWaveFormControl;

        /// <summary>
        /// AddValue takes the maximum first, so the arguments are passed in reverse order.
        /// </summary>
        public void OnMaxCalculated(float min, float max) => polylineWaveFormControl.AddValue(max, min);

        public void OnFftCalculated(Complex[] result) {
        }
    }
}
