using System;
using dorvoria.Services;

namespace dorvoria.Droid.Utils
{
    /// <summary>
    /// The log service on NLog; NLog.config next to the app sets where the lines go.
    /// </summary>
    public class LogService : ILogService
    {
        public ILogger GetLogger(string name)
        {
            return new NLogLogger(NLog.LogManager.GetLogger(name));
        }

        class NLogLogger : ILogger
        {
            readonly NLog.Logger mLogger;

            public NLogLogger(NLog.Logger logger)
            {
                mLogger = logger;
            }

            public void Info(Func<string> message, string method)
            {
                mLogger.Info(() => method + ": " + message());
            }
        }
    }
}
