using System;
using System.IO;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// Log levels : a line is written when its type is within the chosen level.
    /// </summary>
    public enum LogType
    {
        Error,
        Info,
        TRACE,
        VERBOSE,
        DEBUG,
        Command,
        response,
        elapse,
        API,
        ALL,
    }

    /// <summary>
    /// Log file named after the application, in the temp folder; the console too when asked.
    /// </summary>
    public class FileLogger
    {
        private static readonly object lockFile = new object();

        private string path;
        private LogType level;
        private bool useConsole;

        public FileLogger(string appName, LogType level, bool useConsole)
        {
            Init(appName, level, useConsole);
        }

        public void Init(string appName, LogType level, bool useConsole)
        {
            path = Path.Combine(Path.GetTempPath(), appName + ".log");
            this.level = level;
            this.useConsole = useConsole;
        }

        public void Level(LogType level)
        {
            this.level = level;
        }

        public void WriteLine(LogType type, string format, params object[] args)
        {
            if (type > level)
                return;

            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, type, args.Length > 0 ? string.Format(format, args) : format);
            lock (lockFile)
            {
                File.AppendAllText(path, line + Environment.NewLine);
                if (useConsole)
                    Console.WriteLine(line);
            }
        }
    }
}
