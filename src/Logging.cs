/*
 * Sets NLog up in code (there is no NLog.config): every class's Logger writes to one log file a
 * day in the "log" folder under the application data folder. Shutdown flushes and closes it.
 */
using dalroren.Base;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.IO;
using System.Text;

namespace dalroren
{
    public static class Logging
    {
        public static void Init()
        {
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(PathUtil.GetAppDataPath("log"), "${shortdate}.log"),
                Layout = "${longdate} ${level:uppercase=true} ${threadid} ${logger} ${message} ${exception:format=tostring}",
                Encoding = Encoding.UTF8
            };
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
            LogManager.Configuration = config;
        }

        public static void Shutdown()
        {
            LogManager.Flush();
            LogManager.Shutdown();
        }
    }
}
