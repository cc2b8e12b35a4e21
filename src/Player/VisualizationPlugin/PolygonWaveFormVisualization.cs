/*
 * A visualization plugin that shows a PolygonWaveFormControl, passes each min/max level report to
 * it and ignores FFT results.
 */
using NAudio.Dsp;
using dalroren.Player.TestView;

namespace dalroren.Player.VisualizationPlugin {
    class PolygonWaveFormVisualization: IVisualizationPlugin {
        readonly PolygonWaveFormControl polygonWaveFormControl = new PolygonWaveFormControl();

        public string Name => "Polygon WaveForm Visualization";

        public object Content => polygonWaveFormControl;

        /// <summary>
        /// AddValue takes the maximum first, so the arguments are passed in reverse order.
        /// </summary>
        public void OnMaxCalculated(float min, float max) => polygonWaveFormControl.AddValue(max, min);

        public void OnFftCalculated(Complex[] result) {
        }
    }
}
