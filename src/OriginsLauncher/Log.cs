using System;
using System.IO;

namespace OriginsLauncher
{
    /// <summary>The launcher's log, LOG\launcher.log in its own folder.</summary>
    internal static class Log
    {
        private static readonly object s_sync = new object();

        /// <summary>Appends a timestamped line; a failure to write is swallowed.</summary>
        public static void Write(string line)
        {
            try
            {
                lock (s_sync)
                {
                    string dir = Path.Combine(Path.GetDirectoryName(Installer.LauncherPath), "LOG");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "launcher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
