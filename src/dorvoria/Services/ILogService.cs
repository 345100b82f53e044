using System;

namespace dorvoria.Services
{
    public interface ILogService
    {
        ILogger GetLogger(string name);
    }

    public interface ILogger
    {
        /// <summary>
        /// The message is built only when the level is enabled.
        /// </summary>
        void Info(Func<string> message, string method);
    }
}
