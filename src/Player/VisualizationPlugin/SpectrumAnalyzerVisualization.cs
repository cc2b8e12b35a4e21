/*
 * Adapts a SpectrumAnalyser control into a visualization plugin. FFT results passed to
 * OnFftCalculated go straight to the control, which is also what Content exposes for display.
 */
using dalroren.Player.TestView;
using NAudio.Dsp;

namespace dalroren.Player.VisualizationPlugin
{
    /// <summary>
    /// 频谱分析器
    /// </summary>
    class SpectrumAnalyzerVisualization : IVisualizationPlugin
    {
        private readonly SpectrumAnalyser spectrumAnalyser = new SpectrumAnalyser();

        public string Name => "Spectrum Analyser";

        public object Content => spectrumAnalyser;

        /// <summary>
        /// Peak values are ignored; this display only reacts to FFT results.
        /// </summary>
        public void OnMaxCalculated(float min, float max)
        {

        }

        public void OnFftCalculated(Complex[] result)
        {
            spectrumAnalyser.Update(result);
        }
    }
}
