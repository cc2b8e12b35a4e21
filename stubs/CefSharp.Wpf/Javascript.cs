// Stand-in for CefSharp's browser-side interfaces (render process handler, frames, JavaScript
// callbacks and object repository). There is no script engine, so nothing here runs scripts.
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
    }

    public interface IDomNode
    {
    }

    public interface IFrame
    {
        Task EvaluateScriptAsync(string script, string scriptUrl);
    }

    public interface IJavascriptCallback
    {
        Task ExecuteAsync(params object[] parms);
    }

    public class JavascriptException
    {
        public string Message { get; set; }
    }

    public interface IRenderProcessMessageHandler
    {
        void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

        void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

        void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node);

        void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception);
    }

    public class JavascriptObjectRepository
    {
        internal JavascriptObjectRepository()
        {
        }

        public object NameConverter { get; set; }

        // With no script engine, a registered object is never bound into a page.
        public void Register(string name, object objectToBind, bool isAsync)
        {
        }
    }
}
