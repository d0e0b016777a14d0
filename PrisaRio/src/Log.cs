/*
 * Appends timestamped, levelled lines to a log file in the temp folder, one writer at a time under
 * a lock, and writes nothing while Enabled is false.
 */
using System;
using System.IO;
using System.Text;

namespace PrisaRio
{
    internal static class Log
    {
        static string _path;
        static readonly object _lock = new object();
        /// <summary>
        /// 512 KiB is 524288 bytes; once the file is larger, it is emptied before the next line is
        /// appended.
        /// </summary>
        const long MaxBytes = 512 * 1024;
        static bool _enabled = true;

        public static bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public static string Path
        {
            get
            {
                // Built lazily on first use.
                if (_path == null) _path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PrisaRio.log");
                return _path;
            }
        }

        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        public static void Error(string msg) => Write("ERROR", msg);
        public static void Error(string msg, Exception ex) =>
            Write("ERROR", msg + " :: " + ex);

        static void Write(string level, string msg)
        {
            if (!_enabled) return;
            // Any file error is swallowed, so logging never throws into its callers.
            try
            {
                lock (_lock)
                {
                    string p = Path;
                    var fi = new FileInfo(p);
                    if (fi.Exists && fi.Length > MaxBytes) File.WriteAllText(p, string.Empty);
                    File.AppendAllText(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}", Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
