/*
 * Checks where Installer puts the game: ResolveTarget keeps an empty folder, a folder already
 * holding Conquer.exe and its own FolderName subfolder, but sends any other occupied folder into
 * that subfolder.
 */
using System.IO;
using Xunit;

namespace OriginsLauncher.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void ResolveTargetGivesAnOccupiedFolderAFolderOfItsOwn()
        {
            string occupied = Stubs.Folder(), empty = Stubs.Folder(), game = Stubs.Folder();
            string ours = Path.Combine(occupied, Installer.FolderName);
            Stubs.Write(occupied, "notes.txt", "");
            Stubs.Write(game, "Conquer.exe", "");
            Stubs.Write(ours, "notes.txt", "");
            Assert.Equal(ours, Installer.ResolveTarget(occupied));
            Assert.Equal(empty, Installer.ResolveTarget(empty));
            Assert.Equal(game, Installer.ResolveTarget(game));
            // The subfolder resolves to itself despite its stray file, so resolving never nests
            // twice.
            Assert.Equal(ours, Installer.ResolveTarget(ours));
        }

        [Fact]
        public void OnlyAFirstRunAmongOtherFilesNeedsItsOwnFolder()
        {
            string alone = Stubs.Folder(), cluttered = Stubs.Folder();
            Stubs.Write(alone, "OriginsLauncher.exe", "");
            Stubs.Write(cluttered, "OriginsLauncher.exe", "");
            Stubs.Write(cluttered, "holiday.jpg", "");
            Assert.False(Installer.NeedsOwnFolder(new Config(alone)));
            Assert.True(Installer.NeedsOwnFolder(new Config(cluttered)));
            // An .originsupdate folder marks an earlier run, so a cluttered folder no longer needs
            // moving.
            Directory.CreateDirectory(Path.Combine(cluttered, ".originsupdate"));
            Assert.False(Installer.NeedsOwnFolder(new Config(cluttered)));
        }
    }
}
