using System;
using System.IO;
using System.Linq;
using Pelrarel.Shared.Misc;

namespace EVLEVAN.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Writes each entry to standard output and to a daily log file in the Logs folder beside the program
    /// </summary>
    public sealed class Logger
    {
        private static readonly object _lock = new object();
        private static readonly string LogFolder = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "Logs");
        private string _name = Constants.ServiceName;
        private bool _debug;

        public static Logger Instance { get; } = new Logger();

        /// <summary>
        /// Names the log file, removes the log files older than the given days, and sets whether Debug entries are written
        /// </summary>
        public void Initialize(string name, int days, bool debug)
        {
            lock (_lock)
            {
                _name = string.IsNullOrEmpty(name) ? Constants.ServiceName : name;
                _debug = debug;
                Directory.CreateDirectory(LogFolder);
                foreach (var file in Directory.GetFiles(LogFolder, "*.log").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days)))
                    File.Delete(file);
            }
        }

        public void Log(string message, LogLevel level = LogLevel.Info)
        {
            if (level == LogLevel.Debug && !_debug)
                return;

            var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
            lock (_lock)
            {
                Console.WriteLine(entry);
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, $"{_name} {DateTime.Now:yyyy-MM-dd}.log"), entry + Environment.NewLine);
            }
        }
    }
}
