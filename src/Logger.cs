using System;
using System.IO;

namespace GarmeMex
{
    /// <summary>
    /// Process-wide log target. Lines go to the file given to Init; before Init and after
    /// Shutdown they are dropped. Verbose lines are written only while VerboseLog is on.
    /// </summary>
    public static class LogManager
    {
        private static readonly object _locker = new object();
        private static string _path;

        public static bool VerboseLog { get; set; }

        public static void Init(string path)
        {
            lock (_locker)
            {
                _path = path;
            }
        }

        public static void Shutdown()
        {
            lock (_locker)
            {
                Write("INFO", "LOG", "log closed");
                _path = null;
            }
        }

        internal static void Write(string level, string tag, string message)
        {
            lock (_locker)
            {
                if (_path == null)
                {
                    return;
                }

                try
                {
                    File.AppendAllText(_path,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{tag}] {message}{Environment.NewLine}");
                }
                catch (Exception)
                {
                    // A log that can't be written must not stop the service.
                }
            }
        }
    }

    /// <summary>
    /// Writes tagged lines through LogManager. The text is formatted only when arguments are
    /// given, so finished text holding braces is written as it is.
    /// </summary>
    public class Logger
    {
        private readonly string _tag;

        public Logger(string tag)
        {
            _tag = tag;
        }

        public void Info(string message, params object[] args) => Write("INFO", message, args);

        public void Warn(string message, params object[] args) => Write("WARN", message, args);

        public void Error(string message, params object[] args) => Write("ERROR", message, args);

        public void Verbose(string message, params object[] args)
        {
            if (LogManager.VerboseLog)
            {
                Write("VERBOSE", message, args);
            }
        }

        private void Write(string level, string message, object[] args)
        {
            LogManager.Write(level, _tag, args == null || args.Length == 0 ? message : string.Format(message, args));
        }
    }
}
