/*
 * Appends timestamped lines to a UTF-16 text file and creates its folder when needed. Without a
 * LogPath, the first write sets one under the current directory as year\month\yyyy-MM-dd.txt.
 * Later writes keep that path, so they reuse that first date's file.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics.Tracing;


namespace mxOsdServiceNew
{
    class Logger
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }

        public string LogPath { get; set; }
        private int logSize;

        public Logger()
        {
        }
        public Logger(string logPath)
        {
            LogPath = logPath;
        }
        /// <summary>
        /// string.Format throws FormatException if format refers to more arguments than arg
        /// supplies.
        /// </summary>
        public void LogEvent(string format, params object[] arg)
        {
            LogEvent(string.Format(format, arg));
        }

        public void LogEvent(string message)
        {
            // writes the specified message to the log (and closes the log afterwards).
            if (string.IsNullOrEmpty(LogPath))
            {
                LogPath = string.Format(@"{0}\{1:yyyy}\{1:MM}\{1:yyyy-MM-dd}.txt", Directory.GetCurrentDirectory(), DateTime.Now);
            }
            // make sure the file exists first.
            FileInfo f = new FileInfo(LogPath);
            // The folder is created on every call where it is missing, so LogPath may point into a
            // tree that does not exist yet.
            if (!f.Directory.Exists)
            {
                f.Directory.Create();
            }
            string text = string.Format("{0:yyyy/MM/dd HH:mm:ss} {1}", DateTime.Now, message) + Environment.NewLine;
            // The file is opened, appended to and closed on each call; Encoding.Unicode is UTF-16.
            File.AppendAllText(LogPath, text, Encoding.Unicode);
        }

        public void SetLogPath(string logPath)
        {
            Console.Write("Logger : SetLogPath");
                LogPath = logPath;
        }

        public void SetLogSize(int logSize)
        {
            Console.Write("Logger : SetLogSize");
                this.logSize = logSize;
        }
    }
}
