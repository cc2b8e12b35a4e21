// Stand-in for Fluent.Ribbon's RibbonWindow: a plain WPF Window with no ribbon chrome, keeping the
// title bar setting the program makes. Maps the urn:fluent-ribbon XAML namespace to Fluent.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

namespace Fluent
{
    public class RibbonTitleBar
    {
        public HorizontalAlignment HeaderAlignment { get; set; }
    }

    public class RibbonWindow : Window
    {
        public RibbonTitleBar TitleBar { get; } = new RibbonTitleBar();
    }
}
