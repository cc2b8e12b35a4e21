/*
 * Handles render-process notifications for the embedded Chromium browser. When a frame's script
 * context is created, it injects the numeric app version and app id into the page's external
 * object. It also adds a shim that routes external.SuperCall to the CSSuperCall and
 * CSSuperCallSync objects that WebForm registers. Focus changes and uncaught script exceptions are
 * only written to the console.
 */
using CefSharp;
using System;

namespace dalroren.browser
{
    class CefRenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        void IRenderProcessMessageHandler.OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node)
        {
            var nodeString = node == null ? "lost focus" : node.ToString();
            Console.WriteLine("OnFocusedNodeChanged() - " + nodeString);
        }

        /// <summary>
        /// The shim binds the async objects on first use and sets a flag so later calls skip
        /// binding. CSSCall picks an entry point by its arguments. JSON whose callback field names
        /// a global function goes to SuperCall with that function, other JSON goes to SuperCall2,
        /// and no JSON goes to SuperCall1.
        /// </summary>
        void IRenderProcessMessageHandler.OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
            int version = dalroren.Base.ClientIdentify.GetAppVersion();
            int app_id = dalroren.Base.ClientIdentify.GetAppID();
            // Values go in as number literals, so version 235 produces "function() {return 235}".
            frame.EvaluateScriptAsync(
                "\r\n                    external.getVersion = function() {return " + version.ToString()
                    + "};\r\n                    external.getAppID = function() {return " + app_id.ToString()
                    + "};", "about:blank");

            // JS 中兼容各老平台的方式调用C#
            frame.EvaluateScriptAsync(@"(function() {
	external.cefsharp_bindobjectasync = false;
    CefSharp.BindObjectAsync().then(()=>{ external.cefsharp_bindobjectasync = true; });
	external.CSSCall = function(id, json) {
        if (json) {
            var xx = JSON.parse(json);
            if (xx.callback)
                CSSuperCall.SuperCall(id, json, window[xx.callback]);
            else
                CSSuperCall.SuperCall2(id, json);
        } else
            CSSuperCall.SuperCall1(id);
    };
	
    external.SuperCall = function(id, json) {
		if (external.cefsharp_bindobjectasync)
			external.CSSCall(id, json);
		else 
			CefSharp.BindObjectAsync().then(()=>{ external.cefsharp_bindobjectasync = true; external.CSSCall(id, json);});
    };
    external.GetVersion = CSSuperCallSync.GetVersion;
})();
", "about:blank");
        }

        void IRenderProcessMessageHandler.OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        void IRenderProcessMessageHandler.OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception)
        {
            Console.WriteLine("OnUncaughtException() - " + exception.Message);
        }
    }
}
