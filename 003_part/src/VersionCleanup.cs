/*
 * Deletes or relocates launcher build folders only after proving their contents match a SHA-256
 * file inventory, and stops background node processes left behind by those builds.
 * AfterSuccessfulStartup takes a cross-process mutex and prunes builds older than the active,
 * successfully loaded one. MoveLegacyBuilds moves builds out of sibling folders with earlier
 * names, and RemoveInstalledBuilds clears every build for uninstall. Each path first gathers the
 * directories of running launcher and node processes and skips them. InstalledBuild recognises a
 * build folder, and MatchesInventory with CheckTree verifies that the folder holds exactly the
 * listed files with matching hashes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

internal static class VersionCleanup
{
    /// <summary>
    /// Name of the per-build inventory file. Each line is a 64-character hex SHA-256 digest, a tab,
    /// and a relative path using '/' or backslash separators.
    /// </summary>
    private const string Inventory = "installed-files.txt";
    /// <summary>
    /// Build folder names are exactly 16 lowercase hex characters, so other folders under the
    /// installation are never treated as builds.
    /// </summary>
    private static readonly Regex BuildId = new Regex("^[a-f0-9]{16}$", RegexOptions.CultureInvariant);
    private static readonly Regex Digest = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Root-level files a build writes at run time. CheckTree ignores them so that a build which
    /// has been used still matches its inventory.
    /// </summary>
    private static readonly HashSet<string> Logs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "startup-status.txt", "startup-error.txt", "server-startup.log", "local-service-port.txt" };
    /// <summary>
    /// Version comes from version.txt. Loaded is true when startup-status.txt reads "loaded", and
    /// LoadedAt is then that file's UTC write time, otherwise DateTime.MinValue.
    /// </summary>
    private sealed class Build { internal DirectoryInfo Directory; internal Version Version; internal bool Loaded; internal DateTime LoadedAt; }

    internal static void AfterSuccessfulStartup(string installation, string directory)
    {
        try
        {
            var root = new DirectoryInfo(installation);
            var active = new DirectoryInfo(directory);
            // Only a direct, non-link subfolder of the installation counts as the active build, so
            // pruning never starts from a folder elsewhere.
            if (IsLink(root) || !IsChild(root, active)) return;
            using (var exclusive = new Mutex(false, InstallationLock.Name(root.FullName, "Setup")))
            {
                // WaitOne(0) does not block, so if another instance holds the lock this run skips
                // cleanup. An abandoned mutex is still acquired, so the catch falls through to
                // pruning.
                try { if (!exclusive.WaitOne(0)) return; }
                catch (AbandonedMutexException) { }
                try { Prune(root, active); }
                finally { exclusive.ReleaseMutex(); }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static void MoveLegacyBuilds(string installation)
    {
        var root = new DirectoryInfo(installation);
        // Runs only when the installation folder carries the previous name and has a parent,
        // because the legacy folders are looked up as its siblings.
        if (!string.Equals(root.Name, BrandPaths.PreviousName, StringComparison.OrdinalIgnoreCase)
            || IsLink(root) || root.Parent == null) return;
        // Builds hosting a running process, either the oldest launcher executable or a node
        // service, are left where they are.
        var running = RunningDirectories("Workshop");
        running.UnionWith(RunningDirectories("node"));
        var legacy = LegacyInventory();
        foreach (var oldName in new[] { "HassleWorkshop", "Hassle Workshop" })
        {
            var old = new DirectoryInfo(Path.Combine(root.Parent.FullName, oldName));
            if (!old.Exists || IsLink(old)) continue;
            try
            {
                foreach (var build in old.GetDirectories())
                {
                    if (InstalledBuild(build) == null || running.Contains(build.FullName)) continue;
                    var destination = Path.Combine(root.FullName, build.Name);
                    // A build moves only if no folder with the same id exists at the destination
                    // and its files pass the inventory check. For example, old\0123456789abcdef
                    // becomes <installation>\0123456789abcdef.
                    if (!Directory.Exists(destination) && MatchesInventory(build, legacy))
                        Directory.Move(build.FullName, destination);
                }
                // The old folder is removed only once it is empty, because Delete without
                // recursion throws otherwise. Builds that failed their checks keep it in place.
                if (!old.EnumerateFileSystemInfos().Any()) old.Delete();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static bool IsLink(FileSystemInfo entry)
    {
        // Symbolic links and junctions both carry the reparse-point attribute, and rejecting them
        // keeps moves, hashes and deletes from following a link into another tree.
        return (entry.Attributes & FileAttributes.ReparsePoint) != 0;
    }

    private static bool IsChild(DirectoryInfo parent, DirectoryInfo child)
    {
        // Compares only the immediate parent path, case-insensitively, so a folder nested two
        // levels down does not qualify.
        return child.Parent != null
            && string.Equals(child.Parent.FullName, parent.FullName, StringComparison.OrdinalIgnoreCase);
    }

    private static Build InstalledBuild(DirectoryInfo directory)
    {
        // A folder is a build only when its name matches BuildId, build-id.txt repeats that name,
        // version.txt parses, and one of three executable names exists. If any piece is missing,
        // the result is null.
        if (!BuildId.IsMatch(directory.Name) || IsLink(directory)) return null;
        var id = new FileInfo(Path.Combine(directory.FullName, "build-id.txt"));
        var exe = new FileInfo(Path.Combine(directory.FullName, BrandPaths.Executable));
        // Falls back to the previous and then the oldest executable name, so builds installed
        // under earlier names are still recognised.
        if (!exe.Exists) exe = new FileInfo(Path.Combine(directory.FullName, BrandPaths.PreviousExecutable));
        if (!exe.Exists) exe = new FileInfo(Path.Combine(directory.FullName, "Workshop.exe"));
        var version = new FileInfo(Path.Combine(directory.FullName, "version.txt"));
        if (!id.Exists || IsLink(id) || !exe.Exists || IsLink(exe)
            || !version.Exists || IsLink(version)
            || File.ReadAllText(id.FullName).Trim() != directory.Name) return null;
        Version parsed;
        // Version.TryParse needs two to four numeric parts, so "1.4.2" parses while "v1.4" yields
        // null.
        if (!Version.TryParse(File.ReadAllText(version.FullName).Trim(), out parsed)) return null;
        var status = new FileInfo(Path.Combine(directory.FullName, "startup-status.txt"));
        bool loaded = status.Exists && !IsLink(status)
            && File.ReadAllText(status.FullName).Trim() == "loaded";
        return new Build {
            Directory = directory, Version = parsed, Loaded = loaded,
            LoadedAt = loaded ? status.LastWriteTimeUtc : DateTime.MinValue };
    }

    private static void Prune(DirectoryInfo root, DirectoryInfo current)
    {
        var active = InstalledBuild(current);
        // Nothing is pruned unless the active build is recognised and has reported a successful
        // load. A failing new build therefore never removes the older ones.
        if (active == null || !active.Loaded) return;
        // Only strictly older versions are candidates. They are sorted newest first, then by most
        // recent load.
        var builds = root.EnumerateDirectories().Select(InstalledBuild)
            .Where(build => build != null && build.Version < active.Version)
            .OrderByDescending(build => build.Version)
            .ThenByDescending(build => build.LoadedAt).ToArray();
        // Keeps the newest older build that has loaded, or the newest older build if none has.
        // With older builds 2.1 (never loaded) and 2.0 (loaded), 2.0 is kept and 2.1 may be
        // deleted.
        var lastLoaded = builds.FirstOrDefault(build => build.Loaded) ?? builds.FirstOrDefault();
        var legacy = LegacyInventory();
        // Services are stopped before running processes are gathered. A build whose node process
        // was just killed is then not seen as running and can be deleted.
        StopOrphanedServices(builds, legacy);
        var running = RunningDirectories(BrandPaths.Name);
        running.UnionWith(RunningDirectories(BrandPaths.PreviousName));
        running.UnionWith(RunningDirectories("Workshop"));
        running.UnionWith(RunningDirectories("node"));
        foreach (var build in builds)
        {
            if (build == lastLoaded || running.Contains(build.Directory.FullName)) continue;
            try
            {
                var candidate = build.Directory;
                // Containment and links are rechecked right before the recursive delete, and
                // MatchesInventory hashes the whole tree, so only a build matching its inventory
                // is removed.
                if (IsChild(root, candidate) && !IsLink(candidate)
                    && MatchesInventory(candidate, legacy)) candidate.Delete(true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    internal static bool RemoveInstalledBuilds(string installation)
    {
        var root = new DirectoryInfo(installation);
        // Unlike startup cleanup, uninstall reports problems by throwing IOException with a
        // message for the user.
        if (!root.Exists || IsLink(root)) throw new IOException("Папка лаунчера недоступна.");
        var running = RunningDirectories(BrandPaths.Name);
        running.UnionWith(RunningDirectories(BrandPaths.PreviousName));
        running.UnionWith(RunningDirectories("Workshop"));
        // Any launcher process running from a folder directly under this installation aborts the
        // uninstall.
        if (running.Any(directory => IsChild(root, new DirectoryInfo(directory))))
            throw new IOException("Закройте " + BrandPaths.Name + " и повторите удаление.");
        var builds = root.EnumerateDirectories().Select(InstalledBuild)
            .Where(build => build != null).ToArray();
        var legacy = LegacyInventory();
        StopOrphanedServices(builds, legacy);
        // node processes are rechecked after StopOrphanedServices. One still running from a build,
        // for example because the game was running and nothing was stopped, aborts the uninstall.
        running = RunningDirectories("node");
        if (builds.Any(build => running.Contains(build.Directory.FullName)))
            throw new IOException("Дождитесь завершения игры и повторите удаление.");
        // Becomes false when any build fails its inventory check and is left on disk. Delete
        // failures here propagate as exceptions.
        bool removed = true;
        foreach (var build in builds)
        {
            if (MatchesInventory(build.Directory, legacy)) build.Directory.Delete(true);
            else removed = false;
        }
        return removed;
    }

    private static bool GameIsRunning()
    {
        foreach (var name in new[] { "HassleOnline", "HassleOnline-Win64-Shipping" })
        {
            // The Process objects are disposed at once, because only the count is needed.
            var processes = Process.GetProcessesByName(name);
            foreach (var process in processes) process.Dispose();
            if (processes.Length > 0) return true;
        }
        return false;
    }

    private static void StopOrphanedServices(IEnumerable<Build> older,
        Dictionary<string, List<string>> legacy)
    {
        // While either game process runs, no service is stopped.
        if (GameIsRunning()) return;
        // Builds with a running launcher keep their services.
        var running = RunningDirectories(BrandPaths.Name);
        running.UnionWith(RunningDirectories(BrandPaths.PreviousName));
        running.UnionWith(RunningDirectories("Workshop"));
        var executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var build in older)
        {
            try
            {
                if (running.Contains(build.Directory.FullName)
                    || !MatchesInventory(build.Directory, legacy)) continue;
                // Both runtime\node.exe and a root node.exe are listed, matching how
                // RunningDirectories maps a runtime folder back to its build.
                executables.Add(Path.Combine(build.Directory.FullName, "runtime", "node.exe"));
                executables.Add(Path.Combine(build.Directory.FullName, "node.exe"));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        if (executables.Count == 0) return;
        foreach (var process in Process.GetProcessesByName("node"))
        {
            using (process)
            try
            {
                // Only node processes whose executable path is in the set are killed, compared
                // case-insensitively. Reading MainModule throws Win32Exception when access is
                // denied and InvalidOperationException after exit, and both skip that process.
                if (process.MainModule != null && executables.Contains(process.MainModule.FileName))
                { process.Kill(); process.WaitForExit(2000); }
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (InvalidOperationException) { }
        }
    }

    private static HashSet<string> RunningDirectories(string name)
    {
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
            try
            {
                var module = process.MainModule;
                if (module == null) continue;
                var directory = new FileInfo(module.FileName).Directory;
                // For node started from <build>\runtime\node.exe, the build folder rather than
                // runtime is recorded, so results compare directly with build directories.
                if (name == "node" && directory.Name == "runtime") directory = directory.Parent;
                directories.Add(directory.FullName);
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (InvalidOperationException) { }
        }
        return directories;
    }

    private static Dictionary<string, List<string>> LegacyInventory()
    {
        // Embedded fallback inventory for builds without installed-files.txt. An empty map is
        // returned when the resource is absent.
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("WorkshopLegacyInventory"))
        {
            if (source == null) return result;
            using (var reader = new StreamReader(source))
            {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Each line is a 16-character build id, a tab, and one inventory line. Short or
                // malformed lines are skipped, and lines for the same id are grouped in file
                // order.
                if (line.Length <= 17 || line[16] != '\t') continue;
                var name = line.Substring(0, 16);
                List<string> files;
                if (!result.TryGetValue(name, out files)) result.Add(name, files = new List<string>());
                files.Add(line.Substring(17));
            }
            }
        }
        return result;
    }

    private static bool MatchesInventory(DirectoryInfo candidate, Dictionary<string, List<string>> legacy)
    {
        // A build's own inventory file takes precedence, and the embedded list is used only when
        // it is absent. A build with neither never matches.
        var inventory = new FileInfo(Path.Combine(candidate.FullName, Inventory));
        IEnumerable<string> lines;
        if (inventory.Exists)
        {
            if (IsLink(inventory)) return false;
            lines = File.ReadAllLines(inventory.FullName);
        }
        else
        {
            List<string> files;
            if (!legacy.TryGetValue(candidate.Name, out files)) return false;
            lines = files;
        }
        var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            // A malformed line, rooted path, empty, "." or ".." segment, invalid character or
            // duplicate path rejects the whole inventory rather than just that line.
            if (line.Length <= 65 || line[64] != '\t' || !Digest.IsMatch(line.Substring(0, 64))) return false;
            var relative = line.Substring(65).Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(relative)
                || relative.Split(Path.DirectorySeparatorChar).Any(part =>
                    part.Length == 0 || part == "." || part == ".."
                    || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                || expected.ContainsKey(relative)) return false;
            expected.Add(relative, line.Substring(0, 64));
            // Records every ancestor folder. For example, "a\b\c.dll" adds "a\b" and "a", so
            // CheckTree can reject unlisted subfolders.
            for (var folder = Path.GetDirectoryName(relative); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder)) folders.Add(folder);
        }
        // An inventory must list an executable, build-id.txt and version.txt, the same files
        // InstalledBuild requires.
        if (!(expected.ContainsKey(BrandPaths.Executable) || expected.ContainsKey(BrandPaths.PreviousExecutable)
            || expected.ContainsKey("Workshop.exe"))
            || !expected.ContainsKey("build-id.txt") || !expected.ContainsKey("version.txt")) return false;
        using (var sha = SHA256.Create())
            return CheckTree(candidate, "", expected, folders, sha) && expected.Count == 0;
    }

    private static bool CheckTree(DirectoryInfo folder, string prefix, Dictionary<string, string> expected,
        HashSet<string> folders, SHA256 sha)
    {
        foreach (var entry in folder.EnumerateFileSystemInfos())
        {
            // Any link anywhere in the tree fails the whole check.
            if (IsLink(entry)) return false;
            var relative = Path.Combine(prefix, entry.Name);
            var child = entry as DirectoryInfo;
            if (child != null)
            {
                if (!folders.Contains(relative) || !CheckTree(child, relative, expected, folders, sha)) return false;
                continue;
            }
            // Only root-level run-time logs and the inventory file itself are exempt.
            if (string.IsNullOrEmpty(prefix) && (Logs.Contains(relative) || relative == Inventory)) continue;
            if (string.IsNullOrEmpty(prefix) && !expected.ContainsKey(relative))
            {
                // An unlisted root executable under an older name is allowed when its hash equals
                // that of the embedded transition resource.
                if ((relative == BrandPaths.PreviousExecutable || relative == "Workshop.exe")
                    && BrandPaths.IsBridge(entry.FullName)) continue;
                // An unlisted root update-ready-<32 hex>.txt marker of at most 8 bytes reading
                // "ready" is also tolerated.
                if (Regex.IsMatch(relative, @"\Aupdate-ready-[a-f0-9]{32}\.txt\z")
                    && ((FileInfo)entry).Length <= 8
                    && File.ReadAllText(entry.FullName).Trim() == "ready") continue;
            }
            string digest;
            // Every other file must be listed and match its digest. BitConverter gives uppercase
            // hex with dashes, so the dashes are stripped and the comparison ignores case.
            if (!expected.TryGetValue(relative, out digest)) return false;
            using (var stream = File.OpenRead(entry.FullName))
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), digest,
                    StringComparison.OrdinalIgnoreCase)) return false;
            expected.Remove(relative);
        }
        return true;
    }
}
