using System;
using System.IO;

namespace SLC1_N
{
    /// <summary>
    /// The station log: one timestamped line per entry, appended to Log/yyyy-MM-dd.log beside the
    /// program.
    /// </summary>
    public class mxlLog
    {
        public static readonly mxlLog Instance = new mxlLog();
        private static readonly object fileLock = new object();

        public void Info(string message)
        {
            Write("", "INFO", message);
        }

        public void Error(string message, Exception ex)
        {
            Write("", "ERROR", message + " " + ex.Message);
        }

        // prefix goes before the date in the file name, so other logs share this writer.
        internal static void Write(string prefix, string level, string message)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            DateTime now = DateTime.Now;
            lock (fileLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, prefix + now.ToString("yyyy-MM-dd") + ".log"),
                    now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + Environment.NewLine);
            }
        }
    }
}
