/*
 * Appends timestamped lines to one log file per local date, prunes old logs at most every six
 * hours, and raises an event for each line. Tail reads back the end of today's file. One lock
 * serializes appends, pruning and reads within an instance.
 */
using System;
using System.Linq;

namespace BrideTra.Core.Util
{
    public sealed class FileLog
    {
        private readonly object _lock = new object();
        private readonly string _directory;
        /// <summary>
        /// MinValue makes the first Write after construction always run the cleanup.
        /// </summary>
        private DateTime _lastCleanup = DateTime.MinValue;

        public FileLog(string directory)
        {
            _directory = directory;
            System.IO.Directory.CreateDirectory(directory);
        }

        public event Action<string> Written;
        public string Folder => _directory;

        public void Write(string message)
        {
            // Local time with milliseconds; the same local date names the file.
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}  {1}", DateTime.Now, message);
            lock (_lock)
            {
                try
                {
                    System.IO.File.AppendAllText(System.IO.Path.Combine(_directory, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        line + Environment.NewLine, System.Text.Encoding.UTF8);
                    // kayıt defteri programla birlikte büyüyordu; eskiler otomatik siliniyor
                    if ((DateTime.Now - _lastCleanup).TotalHours > 6)
                    {
                        _lastCleanup = DateTime.Now;
                        foreach (var f in new System.IO.DirectoryInfo(_directory).GetFiles("*.log"))
                        {
                            // Deletes any .log file last written more than 30 days ago, judged by
                            // its timestamp rather than its name.
                            if (f.LastWriteTime < DateTime.Now.AddDays(-30)) f.Delete();
                        }
                    }
                }
                catch (Exception)
                {
                    // günlük dosyası yazılamıyorsa programı durdurmaya değmez
                }
            }
            // Raised outside the lock, and even when the file write failed, so listeners still see
            // every line. The delegate is copied first so an unsubscribe in between can't leave it
            // null.
            var written = Written;
            if (written != null) written(line);
        }

        public string Tail(int maxLines)
        {
            lock (_lock)
            {
                var path = System.IO.Path.Combine(_directory, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                if (!System.IO.File.Exists(path)) return string.Empty;
                var lines = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
                // Reads only today's file, so just after midnight it returns little or nothing. A
                // maxLines larger than the file returns every line.
                return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - maxLines)));
            }
        }
    }
}
