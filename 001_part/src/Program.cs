/*
 * Removes a per-user installation in two stages. Start runs from the installed copy: it confirms
 * with the user, copies the executable into a fresh temporary folder and launches that copy with
 * --remove, the install directory, its own process id and a mode. Remove runs in that copy and
 * checks that it sits in such a folder and matches the installed uninstaller by SHA-256. It then
 * waits for the first process to exit and takes the Setup and Launcher mutexes for that directory
 * before deleting builds, shortcuts, the registry entry and the installed uninstaller. Mutex and
 * registry names both come from InstallationLock.Name, so the same directory always gives the same
 * names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Uninstall {
    private const string Title = "Удаление Braderex Studio";
    private const string TemporaryPrefix = "braderex-uninstall-";

    [STAThread]
    private static int Main(string[] args) {
        // Only the exact four-argument form --remove, directory, pid, mode selects the second
        // stage, and any mode other than quiet counts as interactive.
        bool hidden = args.Length == 4 && args[0] == "--remove";
        bool quiet = hidden ? args[3] == "quiet" : args.Length == 1 && args[0] == "--quiet";
        // Any other argument list, such as --quiet followed by more arguments, returns 1 without
        // doing anything.
        if (!hidden && args.Length != 0 && !quiet) return 1;
        // A pid that is not a number makes int.Parse throw; the catch below reports it unless
        // quiet and returns 1.
        try { return hidden ? Remove(args[1], int.Parse(args[2]), quiet) : Start(quiet); }
        catch (Exception exception) {
            if (!quiet) MessageBox.Show(exception.Message, Title,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static int Start(bool quiet) {
        // Start goes on only when the running file has the installed uninstaller's name, so a
        // renamed copy returns 1.
        if (!string.Equals(Path.GetFileName(Application.ExecutablePath),
                UninstallRegistration.Executable, StringComparison.OrdinalIgnoreCase)) return 1;
        string directory = Path.GetDirectoryName(Application.ExecutablePath);
        if (!quiet && MessageBox.Show(
                "Удалить лаунчер Braderex Studio? Настройки и личная музыка сохранятся.",
                Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 0;
        // The GUID in N format is 32 hex digits, so each run gets its own folder, and the prefix
        // is what Remove later checks for.
        string temporary = Path.Combine(Path.GetTempPath(), TemporaryPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        string copy = Path.Combine(temporary, UninstallRegistration.Executable);
        File.Copy(Application.ExecutablePath, copy);
        using (Process current = Process.GetCurrentProcess()) {
            ProcessStartInfo start = new ProcessStartInfo(copy,
                "--remove \"" + directory + "\" " + current.Id + (quiet ? " quiet" : " interactive"));
            start.WorkingDirectory = temporary;
            start.UseShellExecute = false;
            // Only the handle is disposed; the copy keeps running and this process returns 0 at
            // once.
            using (Process handoff = Process.Start(start)) { }
        }
        return 0;
    }

    private static int Remove(string directory, int parent, bool quiet) {
        DirectoryInfo target = new DirectoryInfo(Path.GetFullPath(directory));
        DirectoryInfo hiddenDirectory = new DirectoryInfo(
            Path.GetDirectoryName(Application.ExecutablePath));
        // The parent's FullName has no trailing separator while GetTempPath ends with one, hence
        // the TrimEnd of the directory separator; the target must also exist and must not be a
        // reparse point.
        bool hiddenInTemporary = hiddenDirectory.Parent != null && string.Equals(
            hiddenDirectory.Parent.FullName,
            Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase) && hiddenDirectory.Name.StartsWith(
            TemporaryPrefix, StringComparison.Ordinal) && target.Exists && (
            target.Attributes & FileAttributes.ReparsePoint) == 0;
        if (!hiddenInTemporary) return 1;
        string installed = Path.Combine(target.FullName, UninstallRegistration.Executable);
        // The uninstaller in the target must be a regular file with the same bytes as this copy,
        // otherwise 1 is returned before any waiting or deleting.
        if (!File.Exists(installed) || (File.GetAttributes(installed) &
                FileAttributes.ReparsePoint) != 0 || FileHash(installed) !=
                FileHash(Application.ExecutablePath)) return 1;
        // Waits up to 10 seconds for the first-stage process; if it has already exited,
        // GetProcessById throws ArgumentException and removal goes on.
        try { using (Process owner = Process.GetProcessById(parent)) if (!owner.WaitForExit(
                    10000)) return 1; }
        catch (ArgumentException) { }
        bool allRemoved;
        // Setup is taken first, with up to 15 seconds of waiting for an update to finish; an
        // abandoned mutex is still owned after the exception, so it counts as acquired.
        using (Mutex setup = new Mutex(false, InstallationLock.Name(target.FullName, "Setup"))) {
            try { if (!setup.WaitOne(TimeSpan.FromSeconds(15))) throw new IOException(
                "Дождитесь завершения обновления лаунчера."); }
            catch (AbandonedMutexException) { }
            try {
        using (Mutex launcher = new Mutex(false, InstallationLock.Name(target.FullName, "Launcher"))) {
            // A zero timeout fails at once while the launcher holds its mutex, which stops removal
            // with a request to close it.
            try { if (!launcher.WaitOne(0)) throw new IOException(
                "Закройте Braderex Studio и повторите удаление."); }
            catch (AbandonedMutexException) { }
            try {
                // Builds go first, then shortcuts and registry entry, then the installed
                // uninstaller, all while both mutexes are held.
                allRemoved = VersionCleanup.RemoveInstalledBuilds(target.FullName);
                UninstallRegistration.Remove(target.FullName);
                File.Delete(installed);
            } finally { launcher.ReleaseMutex(); }
        }
            } finally { setup.ReleaseMutex(); }
        }
        // The result of RemoveInstalledBuilds picks the message; false gives the wording that says
        // folders with changed files were kept.
        if (!quiet) MessageBox.Show(allRemoved ? "Braderex Studio удалён. Настройки и личная музыка сохранены."
            : "Braderex Studio удалён. Папки с изменёнными файлами, настройки и личная музыка сохранены.", Title);
        return 0;
    }

    /// <summary>
    /// Returns the Base64 SHA-256 of the file contents, used here to compare two files byte for
    /// byte.
    /// </summary>
    private static string FileHash(string path) {
        using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(stream));
    }
}

internal static class UninstallRegistration {
    internal const string Executable = "Uninstall Braderex Studio.exe";
    private const string RegistryFolder =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    private static string Key(string directory) {
        // Uses the same hash as the mutex names minus the Local\ prefix, so each install directory
        // gets its own uninstall key.
        return RegistryFolder + InstallationLock.Name(directory, "Uninstall").Substring("Local\\".Length);
    }

    internal static bool Exists(string directory) {
        using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(Key(directory))) return registry != null;
    }

    internal static void Register(string directory, string launcher) {
        using (RegistryKey registry = Registry.CurrentUser.CreateSubKey(Key(directory))) {
            string uninstaller = "\"" + Path.Combine(directory, Executable) + "\"";
            registry.SetValue("DisplayName", "Braderex Studio");
            // The key is created and DisplayName written before version.txt is read, so a missing
            // file throws and leaves a partial entry.
            registry.SetValue("DisplayVersion", File.ReadAllText(Path.Combine(
                Path.GetDirectoryName(launcher), "version.txt")).Trim());
            registry.SetValue("DisplayIcon", "\"" + launcher + "\",0");
            registry.SetValue("InstallLocation", directory);
            registry.SetValue("UninstallString", uninstaller);
            // The quiet string adds --quiet, which Main accepts as the only argument.
            registry.SetValue("QuietUninstallString", uninstaller + " --quiet");
            registry.SetValue("NoModify", 1, RegistryValueKind.DWord);
            registry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    internal static void Remove(string directory) {
        // The shell object reads shortcut targets and is released in the finally even when a
        // delete throws.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        try {
            foreach (Environment.SpecialFolder folder in new Environment.SpecialFolder[] {
                    Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
                string root = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(root)) continue;
                foreach (string name in new string[] { "Braderex Studio", "EM Studio", "Hassle Workshop" }) {
                    string shortcut = Path.Combine(root, name + ".lnk");
                    // Shortcuts with these names are deleted only if they point into this install
                    // directory.
                    if (IsManagedShortcut(shell, shortcut, directory)) File.Delete(shortcut);
                }
            }
        } finally { Marshal.FinalReleaseComObject(shell); }
        // Passing false makes a missing key not an error.
        Registry.CurrentUser.DeleteSubKey(Key(directory), false);
    }

    internal static bool IsManagedShortcut(dynamic shell, string file, string directory) {
        // Missing files and reparse points are never treated as managed.
        if (!File.Exists(file) || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return false;
        dynamic shortcut = shell.CreateShortcut(file);
        try {
            string target = shortcut.TargetPath;
            if (!Path.IsPathRooted(target)) return false;
            string root = Path.GetFullPath(target);
            // The trailing separator makes the prefix match whole folder names, so C:\App does not
            // match C:\Apps\x.exe.
            string prefix = directory.TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            string name = Path.GetFileName(root);
            return root.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (string.Equals(
                name, "Workshop.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(
                name, "EM Studio.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(
                name, "Braderex Studio.exe", StringComparison.OrdinalIgnoreCase));
        } finally { Marshal.FinalReleaseComObject(shortcut); }
    }
}

static class InstallationLock {
    internal static string Name(string directory, string operation) {
        // Full path, no trailing separator and upper case make spellings such as c:\app\ and
        // C:\APP hash the same text, C:\APP.
        string canonical = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar).ToUpperInvariant();
        using (SHA256 sha = SHA256.Create()) return "Local\\HassleWorkshop-" + operation + "-" +
            BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(canonical)))
                .Replace("-", "");
    }
}
