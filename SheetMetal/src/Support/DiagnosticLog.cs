/*
 * Appends timestamped diagnostic lines to a time-formatted file in a folder under the user's local
 * application data. The folder names and formats come from the string table. The text overload
 * builds the path, creates the folder and appends under a shared lock, swallowing every failure.
 * The numeric overload only formats its values and delegates.
 */
using System;
using System.IO;
using Localization;

namespace Support
{
    static class DiagnosticLog
    {
        public static void WriteLog(string source, string message)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.TextResource383(), StringTable.TextResource384(), StringTable.TextResource385());
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, string.Format(StringTable.TextResource386(), DateTime.Now));
                // Gate serializes appends from concurrent threads in this process onto the same
                // file.
                lock (Gate)
                {
                    File.AppendAllText(path, string.Format(StringTable.TextResource387(), DateTime.Now, source, message, Environment.NewLine));
                }
            }
            catch
            {
            }
        }

        public static void WriteLog(string source, int first, int second, int third, bool flag = false)
        {
            WriteLog(source, string.Format(StringTable.TextResource388(), first, second, third, flag));
        }

        /// <summary>
        /// Rebuilds the folder path WriteLog writes into, without creating it.
        /// </summary>
        public static string GetLogFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.TextResource383(), StringTable.TextResource384(), StringTable.TextResource385());
        }

        private static readonly object Gate = new object();
    }
}
