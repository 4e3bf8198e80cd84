using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The stand-ins share the update server's address (ORIGINS_UPDATE_URL) and Discord's pipe name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OriginsLauncher.Tests
{
    /// <summary>Starts the Python stand-ins of stubs/ and makes folders for a test.</summary>
    internal static class Stubs
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        static string FindRoot(string dir)
        {
            return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        /// <summary>Runs a stand-in script; the first line it prints is its ports.</summary>
        public static Process Start(string script, out string[] ports, params object[] args)
        {
            var process = Process.Start(new ProcessStartInfo("python3",
                Path.Combine(Root, "stubs", script) + " " + string.Join(" ", args))
                { UseShellExecute = false, RedirectStandardOutput = true });
            ports = process.StandardOutput.ReadLine().Split(' ');
            return process;
        }

        public static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "origins-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Write(string dir, string relative, string text)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
