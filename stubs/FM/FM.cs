// Stand-in for the common part of the IceLink 2 / WebSync 4 libraries as this app calls it: the
// callback delegate, JSON string decoding and the log provider setting.
using Newtonsoft.Json;

namespace FM
{
    public delegate void SingleAction<T>(T p);

    public static class Serializer
    {
        public static string DeserializeString(string valueJson)
        {
            return JsonConvert.DeserializeObject<string>(valueJson);
        }
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        None
    }

    public abstract class LogProvider
    {
        protected LogProvider(LogLevel level)
        {
            Level = level;
        }

        public LogLevel Level { get; private set; }
    }

    /// <summary>
    /// Would write the libraries' own log lines to logcat; these stand-ins write none.
    /// </summary>
    public class AndroidLogProvider : LogProvider
    {
        public AndroidLogProvider(LogLevel level) : base(level)
        {
        }
    }

    public static class Log
    {
        public static LogProvider Provider { get; set; }
    }
}
