/*
 * Builds the demo playback view and gives it a view model that holds one instance of each
 * visualization plugin produced by ReflectionHelper.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalroren.Player.TestView
{
    /// <summary>
    /// Interaction logic for AudioPlaybackDemoView.xaml
    /// </summary>
    public partial class AudioPlaybackDemoView : UserControl
    {
        public AudioPlaybackDemoView()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the controls exist before bindings resolve against
            // this DataContext.
            DataContext = new AudioPlaybackViewModel(ReflectionHelper.
                CreateAllInstancesOf<VisualizationPlugin.IVisualizationPlugin>());
        }
    }
}
