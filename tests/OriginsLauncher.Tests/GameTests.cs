/*
 * Checks GameSession's relaunch rule and that direct GameRoutes write the account server. Starts
 * fakes the game with a delegate that writes a GameModeRecord into ini/GameSetUp.ini and launches
 * the no-op true process, counting how often the session calls it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OriginsLauncher.Tests
{
    public class GameTests
    {
        /// <summary>Runs a session whose game sets GameModeRecord to what modes gives for each start.</summary>
        static async Task<int> Starts(params int[] modes)
        {
            string game = Stubs.Folder();
            int starts = 0;
            var session = new GameSession(new Config(game), delegate
            {
                // Starts past the end of modes reuse the last value, so with 1, 2, 2 the third
                // start sees 2 again and the unchanged mode ends the session.
                int mode = modes[Math.Min(starts++, modes.Length - 1)];
                Stubs.Write(game, Path.Combine("ini", "GameSetUp.ini"), "[GameMode]\nGameModeRecord=" + mode + "\n");
                return Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            });
            await session.RunAsync();
            return starts;
        }

        [Fact]
        public async Task SessionStartsTheGameAgainOnlyWhenTheGraphicsModeChanged()
        {
            // Mode 1 changes to 2 and then stays, giving three starts; twelve distinct modes still
            // give only ten, so relaunches stop at ten even while the mode keeps changing.
            Assert.Equal(3, await Starts(1, 2, 2));
            Assert.Equal(10, await Starts(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12));
        }

        [Fact]
        public async Task DirectRoutesWriteTheAccountServer()
        {
            string[] update;
            using (var web = Stubs.Start("update_server.py", out update, Stubs.Folder(), 0, 5816))
            {
                try
                {
                    Environment.SetEnvironmentVariable("ORIGINS_UPDATE_URL", "http://127.0.0.1:" + update[0] + "/");
                    string game = Stubs.Folder();
                    // Without the ini folder the address cannot be written, as the UpdaterTests
                    // case for WriteServerAddress shows.
                    Directory.CreateDirectory(Path.Combine(game, "ini"));
                    var updater = new Updater(new Config(game));
                    var manifest = new Manifest { Servers = new Dictionary<string, string> { { "en", "127.0.0.1:5816" } } };
                    // Both an explicit Direct choice and a null choice are expected to give an
                    // untunneled route that writes the manifest's address into ini/origins.server.
                    foreach (string choice in new[] { GameRoute.Direct, null })
                        using (var route = await GameRoute.OpenAsync(updater, manifest, "en", choice, CancellationToken.None))
                        {
                            Assert.False(route.Tunneled);
                            Assert.True(route.WriteAddress(updater));
                            Assert.Equal("127.0.0.1:5816", File.ReadAllText(Path.Combine(game, "ini", "origins.server")));
                        }
                }
                finally { web.Kill(); }
            }
        }
    }
}
