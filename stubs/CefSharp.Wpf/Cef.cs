// Stand-in for CefSharp's Cef, CefSettings and request context: no Chromium runtime, only the
// start-up state and a task factory on the thread pool, with nothing here touching WPF.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum LogSeverity
    {
        Default,
        Disable
    }

    public interface IBrowserProcessHandler
    {
    }

    public class CefSettings
    {
        public string CachePath { get; set; }

        public List<string> CefCommandLineArgs { get; } = new List<string>();

        public int RemoteDebuggingPort { get; set; }

        public LogSeverity LogSeverity { get; set; }
    }

    public sealed class RequestContext
    {
        internal RequestContext()
        {
        }
    }

    public static class Cef
    {
        private static readonly RequestContext global_context_ = new RequestContext();

        public static bool IsInitialized { get; private set; }

        // There is no browser UI thread here, so work runs on the thread pool.
        public static TaskFactory UIThreadTaskFactory { get; } = new TaskFactory(TaskScheduler.Default);

        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            IsInitialized = true;
            return true;
        }

        public static RequestContext GetGlobalRequestContext()
        {
            return global_context_;
        }
    }
}
