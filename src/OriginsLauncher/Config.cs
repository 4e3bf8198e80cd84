using System;
using System.IO;

namespace OriginsLauncher
{
    /// <summary>Where the launcher lives and where it fetches from.</summary>
    internal sealed class Config
    {
        /// <summary>The launcher's own folder.</summary>
        public Config() : this(Path.GetDirectoryName(Installer.LauncherPath)) { }

        public Config(string installDir)
        {
            InstallDir = installDir;
            StateDir = Path.Combine(installDir, ".originsupdate");
            UpdateUrl = Environment.GetEnvironmentVariable("ORIGINS_UPDATE_URL") ?? "https://www.game.example/update/";
        }

        /// <summary>The game's site, which DiscordPresence links to.</summary>
        public string SiteUrl { get { return "https://www.game.example/"; } }
        public string InstallDir { get; }
        /// <summary>The launcher's own state: the local manifest and the player's settings.</summary>
        public string StateDir { get; }
        /// <summary>The update server's base address, ending in '/'.</summary>
        public string UpdateUrl { get; }
    }
}
