/*
 * Appends escaped single-line entries with a UTC time to a log file for each process, under one
 * lock. Before writing, it moves a file over 2 MiB to a .previous copy. Any failure is swallowed,
 * so logging never throws to callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CalviTec
{
    public static class MonitorEventLog
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// The environment variable, when set, replaces the default folder.
        /// </summary>
        internal static readonly string DirectoryPath = Environment.GetEnvironmentVariable("CALVITEC_LOG_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviTec", "logs");
        internal static readonly string FilePath = Path.Combine(DirectoryPath, "Monitor-events-" + Process.GetCurrentProcess().Id + ".log");

        public static void Write(string value)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(DirectoryPath);
                    // Rotation keeps at most two files per process, the current one and one
                    // .previous, which is about 4 MiB.
                    if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 2L * 1024 * 1024)
                    {
                        var previous = FilePath + ".previous";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(FilePath, previous);
                    }
                    // Escaping CR and LF keeps each entry on one line.
                    File.AppendAllText(FilePath, DateTime.UtcNow.ToString("o") + " build=2.23 " + value.Replace("\r", "\\r").Replace("\n", "\\n") + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
