/*
 * Runs Updater against a local update stub that serves a folder built by the test, then checks
 * what lands in the game folder. The first Fact updates once, ages every local file to a fixed old
 * time, changes one served file and updates again, so unchanged files must keep the old time. The
 * second checks the two negative answers: null for an unlisted language and false when the game
 * folder lacks ini.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OriginsLauncher.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public async Task UpdatesTheMainAndLanguageFilesThenOnlyWhatChanged()
        {
            string served = Stubs.Folder(), game = Stubs.Folder();
            Stubs.Write(served, "Conquer.exe", "game");
            Stubs.Write(served, "data/map.dat", "map");
            Stubs.Write(served, "lang/en/StrRes.ini", "Welcome");
            Stubs.Write(served, "lang/fr/StrRes.ini", "Bienvenue");
            string[] update;
            // The stub serves the served folder, and 5816 becomes the account server port that the
            // manifest lists for en.
            using (var web = Stubs.Start("update_server.py", out update, served, 0, 5816))
            {
                try
                {
                    // Points the update URL at the first port the stub reports.
                    Environment.SetEnvironmentVariable("ORIGINS_UPDATE_URL", "http://127.0.0.1:" + update[0] + "/");
                    var updater = new Updater(new Config(game));
                    var progress = new Progress<UpdateProgress>();
                    Manifest manifest = await updater.UpdateAsync("en", progress, CancellationToken.None);

                    Assert.Equal("map", File.ReadAllText(Path.Combine(game, "data", "map.dat")));
                    Assert.Equal("Welcome", File.ReadAllText(Path.Combine(game, "lang", "en", "StrRes.ini")));
                    // Only the chosen language's files are fetched, so fr stays on the server.
                    Assert.False(File.Exists(Path.Combine(game, "lang", "fr", "StrRes.ini")));
                    // The manifest that the update saved locally carries the account server for
                    // en.
                    Assert.Equal("127.0.0.1:5816", Updater.AccountServer(updater.LoadLocalManifest(), "en"));
                    Assert.True(Installer.HasGame(game));

                    // A fixed old write time on every file makes any rewrite visible.
                    var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                        File.SetLastWriteTimeUtc(file, old);
                    Stubs.Write(served, "data/map.dat", "the new map");
                    await updater.UpdateAsync("en", progress, CancellationToken.None);
                    Assert.Equal("the new map", File.ReadAllText(Path.Combine(game, "data", "map.dat")));
                    // Untouched files keep the old time, so the second update fetched only
                    // map.dat.
                    Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(game, "Conquer.exe")));
                    Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(game, "lang", "en", "StrRes.ini")));
                }
                finally { web.Kill(); }
            }
        }

        [Fact]
        public void NoAccountServerForAnUnlistedLanguageAndNoAddressWithoutTheIniFolder()
        {
            var manifest = new Manifest { Servers = new Dictionary<string, string> { { "en", "127.0.0.1:5816" } } };
            Assert.Null(Updater.AccountServer(manifest, "fr"));
            // A fresh folder has no ini subfolder, so the address is not written.
            Assert.False(new Updater(new Config(Stubs.Folder())).WriteServerAddress("127.0.0.1:5816"));
        }
    }
}
