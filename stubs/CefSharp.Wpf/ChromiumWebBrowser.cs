// Stand-in for CefSharp.Wpf.ChromiumWebBrowser: a plain content control that keeps the address
// and handlers it is given but renders no page.
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public string Address { get; set; }

        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
    }
}
