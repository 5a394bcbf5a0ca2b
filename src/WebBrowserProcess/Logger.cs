/*
 * Routes the web view's log messages to the EV3 logger, under one tag and the application context,
 * and picks the logger method from the level.
 */
namespace WebBrowserProcess
{
    /// <summary>
    /// The web view's log, written through the EV3 logger.
    /// </summary>
    public static class Logger
    {
        private const string tag = "WebView";
        private const int ctx = (int)EV3.LoggerContext.App;

        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARN,
            ERROR
        }

        public static void Log(string message)
        {
            Log(message, LogLevel.INFO);
        }

        public static void Log(string message, LogLevel level)
        {
            switch (level)
            {
                case LogLevel.DEBUG:
                    EV3.Logger.D(ctx, tag, message);
                    break;
                case LogLevel.WARN:
                    EV3.Logger.W(ctx, tag, message);
                    break;
                case LogLevel.ERROR:
                    EV3.Logger.E(ctx, tag, message);
                    break;
                // INFO, and any value outside the four named levels, is logged as information; the
                // one-argument Log ends up here.
                default:
                    EV3.Logger.I(ctx, tag, message);
                    break;
            }
        }
    }
}
