using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace OriginsLauncher
{
    /// <summary>
    /// Runs the game and starts it again when the player switches the graphics mode in the game's
    /// settings, which closes the client.
    /// </summary>
    internal sealed class GameSession
    {
        private readonly Config m_config;
        private readonly Func<Task<Process>> m_startGame;  // the real attempt, including the hook wait
        private readonly Func<Process, CancellationToken, Task> m_watch;

        /// <summary>
        /// Wraps a synchronous start and runs without a watcher.
        /// </summary>
        public GameSession(Config config, Func<Process> startGame) : this(config, 
            delegate { return Task.FromResult(startGame()); }, null) { }

        public GameSession(Config config, Func<Task<Process>> startGame, Func<Process, CancellationToken, Task> watch)
        {
            m_config = config;
            m_startGame = startGame;
            m_watch = watch;
        }

        /// <summary>The game's setup file, read afresh each time; a missing value reads as -1.</summary>
        private string SetupIni { get { return Path.Combine(m_config.InstallDir, "ini", "GameSetUp.ini"); } }

        /// <summary>Whether a Discord presence is shown while the game runs.</summary>
        public bool ShowInDiscord { get; set; }

        /// <summary>Runs the official client and keeps it running through graphics mode switches.</summary>
        public async Task RunAsync()
        {
            for (int run = 0;; run++)
            {
                // Read before the start so that a mode switch made in the game shows up after it
                // exits.
                int mode = ReadGameMode();
                Process game = await m_startGame();
                // A failed start ends the whole session.
                if (game == null) return;
                Log.Write("game started pid=" + game.Id + " gameMode=" + mode);

                // A using on null is allowed. A new presence is created for each run, so its start
                // time resets on every restart.
                using (ShowInDiscord ? new DiscordPresence(game.Id) : null)
                using (var stop = new CancellationTokenSource())
                {
                    Task watching = m_watch == null ? Task.CompletedTask
                        : Task.Run(delegate { return m_watch(game, stop.Token); });
                    // WaitForExit blocks, so it runs on a pool thread.
                    await Task.Run(delegate { game.WaitForExit(); });
                    // The watcher is stopped after the game exits. The cancellation it throws in
                    // response is expected and ignored.
                    stop.Cancel();
                    try { await watching; } catch (OperationCanceledException) { }
                    catch (Exception ex) { Log.Write("game watch failed: " + ex.GetType().Name + ": " + ex.Message); }
                }
                int next = ReadGameMode();
                // An unchanged mode, including -1 on both reads when the value is missing, means
                // the player closed the game.
                if (next == mode) return;                       // An ordinary close.
                Log.Write("graphics mode " + mode + " -> " + next + ": starting the game again");
                // Allows at most ten starts, runs 0 through 9.
                if (run >= 9) return;                           // Never loop forever on a broken write.
            }
        }

        private int ReadGameMode()
        {
            return (int)GetPrivateProfileInt("GameMode", "GameModeRecord", -1, SetupIni);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileInt(string section, string key, int defaultValue, string file);
    }
}
