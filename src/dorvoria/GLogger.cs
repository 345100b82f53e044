using NLog;

namespace dorvoria
{
    /// <summary>
    /// Logs through NLog under the type name of the object that logs.
    /// </summary>
    public static class GLogger
    {
        public static void Info(object sender, string method, string message)
        {
            LogManager.GetLogger(sender.GetType().Name).Info("{0}: {1}", method, message);
        }
    }
}
