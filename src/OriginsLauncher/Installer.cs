/*
 * Decides whether the launcher needs a folder of its own, installs itself there, and later removes
 * what it installed. On a first run, NeedsOwnFolder and ResolveTarget pick a folder. InstallTo
 * then copies the running executable there, makes the shortcuts and starts the copy with the same
 * arguments. RegisterUninstall writes a per-user Apps & features entry whose command runs the
 * launcher with --uninstall. Uninstall deletes the manifest's files, the launcher's folders, its
 * COM registration and its shortcuts, then leaves a temporary batch script to delete the
 * executable and the emptied folders once this process has ended. LauncherPath is the shared
 * reference point: files are copied from it, and shortcuts and registrations are compared against
 * it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OriginsLauncher
{
    static class Installer
    {
        /// <summary>
        /// The same text is the default folder name, the shortcut name, the shortcut description,
        /// and the display name and publisher of the uninstall entry.
        /// </summary>
        public const string FolderName = "Origins Conquer";
        public const string ShortcutName = FolderName + ".lnk";

        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so the entry is per-user and needs no elevation.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OriginsConquer";

        // a first run, before anything is installed: no game, no state folder
        public static bool IsFirstRun(Config config)
        {
            // Both conditions must hold: a state folder left from an earlier run means this is not
            // a first run, even when the game is missing.
            return !HasGame(config.InstallDir) && !Directory.Exists(config.StateDir);
        }

        public static bool HasGame(string dir)
        {
            // Either layout counts as a game: the executable under Env_DX9 or at the top of the
            // folder.
            return File.Exists(Path.Combine(dir, @"Env_DX9\Conquer.exe"))
                || File.Exists(Path.Combine(dir, "Conquer.exe"));
        }

        // downloaded loose: the folder is wherever the launcher happened to be opened
        public static bool NeedsOwnFolder(Config config)
        {
            if (!IsFirstRun(config)) return false;
            string self = Path.GetFileName(LauncherPath);
            // Any entry besides the launcher itself or another file starting with
            // "OriginsLauncher" marks the folder as shared. For example, a Downloads folder
            // holding OriginsLauncher.exe and setup.zip gives true, while a folder holding only
            // OriginsLauncher.exe gives false.
            return Directory.EnumerateFileSystemEntries(config.InstallDir)
                .Select(Path.GetFileName)
                .Any(name => !name.Equals(self, StringComparison.OrdinalIgnoreCase)
                          && !name.StartsWith("OriginsLauncher", StringComparison.OrdinalIgnoreCase));
        }

        public static string DefaultFolder()
        {
            // Uses the root of the system drive, e.g. "C:\Origins Conquer". The separator keeps the
            // path from being empty where there is no system folder, as under Mono: "/Origins Conquer".
            return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) ?? "C:\\", FolderName);
        }

        // a folder the launcher will put a game into, so it wants a folder of its own:
        // a new or empty one, one that holds the game, or one that already is ours
        public static string ResolveTarget(string chosen)
        {
            chosen = Path.GetFullPath(chosen);
            bool occupied = Directory.Exists(chosen) && Directory.EnumerateFileSystemEntries(chosen).Any();
            // The trailing backslash is trimmed so "D:\Origins Conquer\" still yields the name
            // "Origins Conquer".
            bool ours = Path.GetFileName(chosen.TrimEnd('\\')).Equals(FolderName, StringComparison.OrdinalIgnoreCase);
            // A non-empty folder with no game that is not already named for the game gets a
            // subfolder. For example, a cluttered "D:\Games" becomes "D:\Games\Origins Conquer",
            // while an empty or missing "D:\Games" is used as is.
            if (occupied && !HasGame(chosen) && !ours) return Path.Combine(chosen, FolderName);
            return chosen;
        }

        public static void InstallTo(string folder)
        {
            Directory.CreateDirectory(folder);
            string launcher = Path.Combine(folder, "OriginsLauncher.exe");
            // The copy is skipped when the launcher already runs from the target, since it cannot
            // be copied onto itself. Otherwise the copy overwrites an older launcher there.
            if (!launcher.Equals(LauncherPath, StringComparison.OrdinalIgnoreCase))
                File.Copy(LauncherPath, launcher, true);
            CreateShortcuts(launcher);
            // Each argument is wrapped in quotes so that one containing spaces reaches the new
            // process whole.
            string args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\""));
            Process.Start(new ProcessStartInfo(launcher, args) { WorkingDirectory = folder, UseShellExecute = true });
        }

        public static void CreateShortcuts(string launcher)
        {
            string[] folders = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                 Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
            foreach (string folder in folders)
            {
                // A special folder that resolves to an empty path is skipped.
                if (string.IsNullOrEmpty(folder)) continue;
                try
                {
                    // Shortcuts are made through the late-bound WScript.Shell COM object.
                    // CreateShortcut opens or creates the .lnk, and Save writes it. A failure in
                    // one folder is swallowed, so the other folder is still tried.
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    dynamic link = shell.CreateShortcut(Path.Combine(folder, ShortcutName));
                    link.TargetPath = launcher;
                    link.WorkingDirectory = Path.GetDirectoryName(launcher);
                    // ",0" selects the first icon embedded in the executable.
                    link.IconLocation = launcher + ",0";
                    link.Description = FolderName;
                    link.Save();
                }
                catch (Exception) { }
            }
        }

        // the launcher's own executable; under Mono the process's main module is the runtime
        public static string LauncherPath
        {
            get { return typeof(Installer).Assembly.Location; }
        }

        // Apps & features entry, so the OS offers an uninstall alongside its own
        public static void RegisterUninstall(Config config)
        {
            try
            {
                // CreateSubKey opens the key if it exists, so calling this again overwrites each
                // value rather than adding a second entry.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", FolderName);
                    key.SetValue("DisplayIcon", LauncherPath + ",0");
                    // Only three version parts are shown, e.g. "1.2.3".
                    key.SetValue("DisplayVersion", Updater.CurrentVersion.ToString(3));
                    key.SetValue("Publisher", FolderName);
                    key.SetValue("URLInfoAbout", config.SiteUrl);
                    key.SetValue("InstallLocation", config.InstallDir);
                    key.SetValue("UninstallString", "\"" + LauncherPath + "\" --uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    key.SetValue("EstimatedSize", 4239360, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Log.Write("uninstall entry not written: " + ex.Message); }
        }

        // Removes only what the launcher put there: every file named in the update
        // manifest (main files and every language's), the settings it wrote, its own
        // folders, the registration of its Flash component, and the shortcuts.
        // Anything else in the folder is left alone. Its own executable goes last,
        // by a helper that waits for the launcher to exit.
        public static void Uninstall(Config config)
        {
            string dir = config.InstallDir;

            // The default button is No, and any answer other than Yes leaves everything untouched.
            if (MessageBox.Show(string.Format(L.S.UninstallConfirm, dir.TrimEnd('\\')), L.S.UninstallTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // A game process running from this folder stops the whole uninstall, because its files
            // would be locked. Game processes elsewhere, or ones whose path can't be read, are
            // ignored.
            foreach (Process p in Process.GetProcessesByName("Conquer"))
                if (IsUnder(SafePath(p), dir))
                {
                    MessageBox.Show(L.S.UninstallGameOpen, L.S.UninstallTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

            // Magpie processes from this folder are killed so its config, cache and logs folders
            // can be deleted below.
            foreach (Process p in Process.GetProcessesByName("Magpie").Where(pr => IsUnder(SafePath(pr), dir)))
                TryDelete(() => p.Kill());

            Manifest local = new Updater(config).LoadLocalManifest();
            // Without a local manifest no game files are removed, only the fixed list of settings
            // and folders below.
            var fromManifest = local == null ? Enumerable.Empty<string>()
                : local.Files.Select(f => f.Path).Concat(local.Languages == null ? Enumerable.Empty<string>()
                    : local.Languages.Values.SelectMany(p => p).Select(f => f.Path));

            foreach (string relative in fromManifest.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string full = Path.GetFullPath(Path.Combine(dir, relative));
                // A manifest path such as "..\x" that resolves outside the folder is skipped.
                // Clearing the attributes first lets read-only files be deleted.
                if (IsUnder(full, dir)) TryDelete(() =>
                {
                    if (File.Exists(full)) { File.SetAttributes(full, FileAttributes.Normal); File.Delete(full); }
                });
            }

            TryDelete(() => { string login = Path.Combine(dir, "ini", "origins.login"); if (File.Exists(login)) File.Delete(login); });
            // If the ini folder is missing, GetFiles throws, and TryDelete logs it.
            TryDelete(() => { foreach (string f in Directory.GetFiles(Path.Combine(dir, "ini"), "origins.login.*.tmp")) File.Delete(f); });
            foreach (string sub in new[] { ".originsupdate", "LOG", "debug", @"Magpie\config", @"Magpie\cache", @"Magpie\logs" })
                TryDelete(() => { if (Directory.Exists(Path.Combine(dir, sub))) Directory.Delete(Path.Combine(dir, sub), true); });

            foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                              Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            {
                if (string.IsNullOrEmpty(folder)) continue;
                string link = Path.Combine(folder, ShortcutName);
                // Only links that still point at this launcher are removed.
                TryDelete(() => RemoveShortcut(link));
            }

            string ocxPath = Path.Combine(dir, "Flash.ocx");
            foreach (string keyPath in new[]
            {
                @"Software\Classes\CLSID\{D27CDB6E-AE6D-11cf-96B8-444553540000}",
                @"Software\Classes\Wow6432Node\CLSID\{D27CDB6E-AE6D-11cf-96B8-444553540000}"
            }) TryDelete(() => UnregisterIfOurs(keyPath, ocxPath));

            TryDelete(() => UnregisterTypeLibIfOurs(ocxPath));
            // Passing false means a missing entry raises no error.
            TryDelete(() => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false));

            string cmd = Path.Combine(Path.GetTempPath(), "origins-uninstall.cmd");
            int pid = Process.GetCurrentProcess().Id;
            // Percent signs are doubled because cmd would otherwise expand them as variables
            // inside the script.
            string self = LauncherPath.Replace("%", "%%");
            string root = dir.TrimEnd('\\').Replace("%", "%%");
            string[] lines =
            {
                "@echo off",
                ":wait",
                "tasklist /FI \"PID eq " + pid + "\" 2>nul | find \"" + pid + "\" >nul && (ping 127.0.0.1 -n 2 >nul & goto wait)",
                "del /f /q \"" + self + "\" >nul 2>&1",
                "for /f \"delims=\" %%d in ('dir /ad /b /s \"" + root + "\" ^| sort /r') do rd \"%%d\" >nul 2>&1",
                "rd \"" + root + "\" >nul 2>&1",
                "del \"%~f0\""
            };
            // cmd reads a batch file in the OEM code page, not the ANSI one.
            File.WriteAllText(cmd, string.Join("\r\n", lines) + "\r\n",
                Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
            });

            // The script keeps waiting until this process ends, so the executable and the folders
            // go only after that.
            MessageBox.Show(L.S.UninstallDone, L.S.UninstallTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        static bool IsUnder(string path, string dir)
        {
            // The trailing separator keeps "D:\Origins Conquer2" from counting as under
            // "D:\Origins Conquer". The folder itself does not count either.
            return !string.IsNullOrEmpty(path)
                && Path.GetFullPath(path).StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        static string SafePath(Process process)
        {
            // Reading another process's main module can throw, for example on access denied. Null
            // then makes IsUnder false.
            try { return process.MainModule?.FileName; }
            catch (Exception) { return null; }
        }

        static void TryDelete(Action delete)
        {
            // Each failure is logged and swallowed, so every later step of the uninstall still
            // runs.
            try { delete(); } catch (Exception ex) { Log.Write("uninstall: " + ex.Message); }
        }

        static void RemoveShortcut(string link)
        {
            if (!File.Exists(link)) return;
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            // The shortcut is opened only to read its target; a link with the same name that
            // points elsewhere stays.
            string target = shell.CreateShortcut(link).TargetPath;
            if (string.Equals(target, LauncherPath, StringComparison.OrdinalIgnoreCase)) File.Delete(link);
        }

        // removes a COM registration made for Flash.ocx, but only while it still
        // points at the launcher's copy: something else may own the same CLSID
        static void UnregisterIfOurs(string keyPath, string ocx)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath + @"\InprocServer32"))
            {
                // The InprocServer32 key's default value holds the registered file path. A missing
                // key or a different path leaves the registration alone.
                string value = key == null ? null : key.GetValue(null) as string;
                if (value == null || !value.Equals(ocx, StringComparison.OrdinalIgnoreCase)) return;
            }
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
        }

        static void UnregisterTypeLibIfOurs(string ocx)
        {
            const string tlib = @"Software\Classes\TypeLib\{D27CDB6B-AE6D-11CF-96B8-444553540000}";
            // Registration is taken as ours only when the type library's win32 path names the
            // launcher's Flash.ocx.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(tlib + @"\1.0\0\win32"))
            {
                string value = key == null ? null : key.GetValue(null) as string;
                if (value == null || !value.Equals(ocx, StringComparison.OrdinalIgnoreCase)) return;
            }
            Registry.CurrentUser.DeleteSubKeyTree(tlib, false);
            // Both interface keys are removed in both the native and Wow6432Node views, and a
            // missing key raises no error.
            foreach (string iid in new[] { "{D27CDB6C-AE6D-11CF-96B8-444553540000}", "{D27CDB6D-AE6D-11CF-96B8-444553540000}" })
                foreach (string hive in new[] { @"Software\Classes\Interface\", @"Software\Classes\Wow6432Node\Interface\" })
                    Registry.CurrentUser.DeleteSubKeyTree(hive + iid, false);
        }
    }
}
