/*
 * Finds launcher build folders under an installation root and deletes or moves them only after
 * MatchesInventory has checked every file against a SHA-256 inventory. Each build folder is named
 * by 16 lowercase hex digits and must hold an id file, a launcher executable and a version file.
 * The inventory is either the build's own manifest or an embedded legacy list.
 * AfterSuccessfulStartup takes a named Setup mutex and prunes builds older than the loaded one,
 * keeping one fallback. MoveLegacyBuilds pulls builds in from older sibling folders, and
 * RemoveInstalledBuilds deletes every verified build. Scans of running processes by name mark
 * folders as in use, and StopOrphanedServices kills node processes whose image lies in an obsolete
 * verified build that no launcher is running from.
 */
using System.Linq;

static class VersionCleanup {
    /// <summary>
    /// Name of the manifest inside each build; at the build root CheckTree skips this file, so the
    /// manifest does not need to list itself.
    /// </summary>
    const string Inventory = "installed-files.txt";

    /// <summary>
    /// Snapshot of one build as read by InstalledBuild. LoadedAt is the UTC write time of the
    /// startup status file only when Loaded is set, and DateTime.MinValue otherwise, so unloaded
    /// builds sort last among builds with equal versions.
    /// </summary>
    sealed class Build {
        internal System.IO.DirectoryInfo Directory;
        internal System.Version Version;
        internal bool Loaded;
        internal System.DateTime LoadedAt;
    }

    // Remove versions older than the loaded launcher after a persisted success.
    internal static void AfterSuccessfulStartup(string installation, string directory) {
        // Does nothing unless the active folder is a direct child of a root that is not a link. IO
        // and access errors anywhere below are swallowed, so cleanup cannot make startup fail.
        try {
            var root = new System.IO.DirectoryInfo(installation);
            var active = new System.IO.DirectoryInfo(directory);
            if (IsLink(root) || !IsChild(root, active)) return;
            // The mutex name comes from InstallationLock.Name with the root path and "Setup".
            // WaitOne(0) does not block, so if another holder has the mutex, this run skips
            // cleanup entirely.
            using (var mutex = new System.Threading.Mutex(false, InstallationLock.Name(root.FullName, "Setup"))) {
                // An abandoned mutex still passes ownership to this thread, so the exception falls
                // through to pruning and to the release in finally.
                try { if (!mutex.WaitOne(0)) return; }
                catch (System.Threading.AbandonedMutexException) { }
                // The release sits in finally so the mutex is freed even when Prune throws; it is
                // reached only after the mutex was acquired.
                try { Prune(root, active); } finally { mutex.ReleaseMutex(); }
            }
        } catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }

    // Relocate old standalone builds, skipping those that are still running.
    internal static void MoveLegacyBuilds(string installation) {
        var current = new System.IO.DirectoryInfo(installation);
        // Runs only when the installation folder has the previous brand name, because the old
        // folders are looked up as its siblings.
        if (!string.Equals(current.Name, BrandPaths.PreviousName, System.StringComparison.OrdinalIgnoreCase)) return;
        if (IsLink(current) || current.Parent == null) return;
        // Directories of running processes named Workshop or node; a build that one of these runs
        // from stays where it is.
        var running = RunningDirectories("Workshop");
        running.UnionWith(RunningDirectories("node"));
        var legacy = LegacyInventory();
        // Both spellings of the old folder name are looked for under the same parent, and an error
        // in one does not stop the other.
        foreach (var name in new[] { "HassleWorkshop", "Hassle Workshop" }) {
            var source = new System.IO.DirectoryInfo(System.IO.Path.Combine(current.Parent.FullName, name));
            if (!source.Exists || IsLink(source)) continue;
            try {
                foreach (var child in source.GetDirectories()) {
                    // A candidate must pass InstalledBuild and must not be running.
                    if (InstalledBuild(child) == null || running.Contains(child.FullName)) continue;
                    var target = System.IO.Path.Combine(current.FullName, child.Name);
                    // An existing target is never overwritten, and the move also needs a full
                    // inventory match.
                    if (!System.IO.Directory.Exists(target) && MatchesInventory(child, legacy))
                        System.IO.Directory.Move(child.FullName, target);
                }
                // The old folder is removed only once it is empty; a single skipped build keeps it
                // in place.
                if (!source.EnumerateFileSystemInfos().Any()) source.Delete();
            }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Treats junctions and symbolic links alike; every caller rejects them before it reads, moves
    /// or deletes through them.
    /// </summary>
    static bool IsLink(System.IO.FileSystemInfo entry) {
        return (entry.Attributes & System.IO.FileAttributes.ReparsePoint) != 0;
    }

    static bool IsChild(System.IO.DirectoryInfo parent, System.IO.DirectoryInfo child) {
        // True only for a direct child, comparing full paths without regard to case; a grandchild
        // gives false.
        return child.Parent != null && string.Equals(child.Parent.FullName, parent.FullName, System.StringComparison.OrdinalIgnoreCase);
    }

    static Build InstalledBuild(System.IO.DirectoryInfo directory) {
        // Returns null unless the folder name is exactly 16 lowercase hex digits and the folder is
        // not a link.
        if (!BuildId.IsMatch(directory.Name) || IsLink(directory)) return null;
        var identity = new System.IO.FileInfo(System.IO.Path.Combine(directory.FullName, "build-id.txt"));
        var launcher = new System.IO.FileInfo(System.IO.Path.Combine(directory.FullName, BrandPaths.Executable));
        // The launcher may have the current, the previous or the oldest executable name; the first
        // one that exists is used.
        if (!launcher.Exists) launcher = new System.IO.FileInfo(System.IO.Path.Combine(directory.FullName, BrandPaths.PreviousExecutable));
        if (!launcher.Exists) launcher = new System.IO.FileInfo(System.IO.Path.Combine(directory.FullName, "Workshop.exe"));
        var revision = new System.IO.FileInfo(System.IO.Path.Combine(directory.FullName, "version.txt"));
        if (!identity.Exists || IsLink(identity) || !launcher.Exists || IsLink(launcher) || !revision.Exists || IsLink(revision)) return null;
        // The id file must repeat the folder name, so a copy of a build under another id is
        // rejected.
        if (System.IO.File.ReadAllText(identity.FullName).Trim() != directory.Name) return null;
        System.Version version;
        // The version file must parse as System.Version, for example "1.4.2"; anything else
        // rejects the build.
        if (!System.Version.TryParse(System.IO.File.ReadAllText(revision.FullName).Trim(), out version)) return null;
        var startup = new System.IO.FileInfo(System.IO.Path.Combine(directory.FullName, "startup-status.txt"));
        // Loaded only when the status file exists, is not a link and reads exactly "loaded" after
        // trimming.
        var loaded = startup.Exists && !IsLink(startup) && System.IO.File.ReadAllText(startup.FullName).Trim() == "loaded";
        return new Build {
            Directory = directory,
            Version = version,
            Loaded = loaded,
            LoadedAt = loaded ? startup.LastWriteTimeUtc : System.DateTime.MinValue
        };
    }

    static void Prune(System.IO.DirectoryInfo root, System.IO.DirectoryInfo current) {
        // Pruning goes ahead only if the active build itself is valid and has recorded a loaded
        // startup.
        var active = InstalledBuild(current);
        if (active == null || !active.Loaded) return;
        // Exact dotted-version precedence; load time breaks equal revision ties.
        var older = root.EnumerateDirectories().Select(InstalledBuild).Where(build => build != null && build.Version < active.Version).OrderByDescending(build => build.Version).ThenByDescending(build => build.LoadedAt).ToArray();
        // The fallback is the newest older build that has loaded, or else the newest older build.
        // With older versions 1.2 (not loaded) and 1.1 (loaded), 1.1 is kept and 1.2 may be
        // deleted.
        var preserved = older.FirstOrDefault(build => build.Loaded) ?? older.FirstOrDefault();
        var legacy = LegacyInventory();
        // Orphaned services are stopped before the running scan, so folders whose node processes
        // were just killed no longer count as running.
        StopOrphanedServices(older, legacy);
        var running = RunningDirectories(BrandPaths.Name);
        running.UnionWith(RunningDirectories(BrandPaths.PreviousName));
        running.UnionWith(RunningDirectories("Workshop"));
        running.UnionWith(RunningDirectories("node"));
        foreach (var build in older) {
            if (build == preserved || running.Contains(build.Directory.FullName)) continue;
            try {
                var target = build.Directory;
                // Parent, link and inventory are checked again right before the recursive delete;
                // a failure leaves that build and moves on to the next.
                if (IsChild(root, target) && !IsLink(target) && MatchesInventory(target, legacy))
                    target.Delete(true);
            }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Deletes every verified build and returns false if any build failed its inventory and was
    /// kept. Throws IOException when the root is missing or a link, when a launcher runs from a
    /// direct child, or when node still runs from a build.
    /// </summary>
    internal static bool RemoveInstalledBuilds(string installation) {
        var root = new System.IO.DirectoryInfo(installation);
        if (!root.Exists || IsLink(root)) throw new System.IO.IOException("Папка лаунчера недоступна.");
        var running = RunningDirectories(BrandPaths.Name);
        running.UnionWith(RunningDirectories(BrandPaths.PreviousName));
        running.UnionWith(RunningDirectories("Workshop"));
        // Compares each process folder with the root, so only launchers running from a build
        // directly under this installation block removal.
        if (running.Any(directory => IsChild(root, new System.IO.DirectoryInfo(directory)))) throw new System.IO.IOException("Закройте Braderex Studio и повторите удаление.");
        var builds = root.EnumerateDirectories().Select(InstalledBuild).Where(build => build != null).ToArray();
        var legacy = LegacyInventory();
        StopOrphanedServices(builds, legacy);
        // node is scanned again after StopOrphanedServices, so only processes it left alive block
        // removal, for example while the game runs or when a launcher owns the build.
        running = RunningDirectories("node");
        if (builds.Any(build => running.Contains(build.Directory.FullName))) throw new System.IO.IOException("Дождитесь завершения игры и повторите удаление.");
        var allRemoved = true;
        foreach (var build in builds) {
            // Each delete is unguarded, so an IO error reaches the caller after the earlier builds
            // are already gone.
            if (MatchesInventory(build.Directory, legacy)) build.Directory.Delete(true);
            else allRemoved = false;
        }
        return allRemoved;
    }

    static bool GameIsRunning() {
        // Checks the two game process names; the arrays are disposed in finally even on the early
        // return.
        foreach (var name in new[] { "HassleOnline", "HassleOnline-Win64-Shipping" }) {
            var processes = System.Diagnostics.Process.GetProcessesByName(name);
            try { if (processes.Length > 0) return true; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        return false;
    }

    // Terminate only the child whose image is in an obsolete Setup-owned directory.
    static void StopOrphanedServices(System.Collections.Generic.IEnumerable<Build> older, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> legacy) {
        // Nothing is killed while a game process is running.
        if (GameIsRunning()) return;
        var owners = RunningDirectories(BrandPaths.Name);
        owners.UnionWith(RunningDirectories(BrandPaths.PreviousName));
        owners.UnionWith(RunningDirectories("Workshop"));
        var images = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var build in older) {
            try {
                // Skips builds that a launcher runs from or that fail their inventory; an IO or
                // access error skips only that build.
                if (owners.Contains(build.Directory.FullName) || !MatchesInventory(build.Directory, legacy)) continue;
                // Both runtime\node.exe and node.exe at the build root count as images of that
                // build.
                images.Add(System.IO.Path.Combine(build.Directory.FullName, "runtime", "node.exe"));
                images.Add(System.IO.Path.Combine(build.Directory.FullName, "node.exe"));
            }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }
        if (images.Count == 0) return;
        // Each process is disposed by the using block; reading MainModule can throw, and such a
        // process is skipped.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("node")) using (process) {
            try {
                // Matches the exact full image path, without regard to case, through the set's
                // comparer.
                if (process.MainModule != null && images.Contains(process.MainModule.FileName)) {
                    process.Kill();
                    // Waits at most 2000 ms for the exit; a process still alive after that is not
                    // killed again.
                    process.WaitForExit(2000);
                }
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (System.InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Collects the folders of the main executables of all processes with this name, without regard
    /// to case; inaccessible processes are left out.
    /// </summary>
    static System.Collections.Generic.HashSet<string> RunningDirectories(string name) {
        var result = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(name)) using (process) {
            try {
                var module = process.MainModule;
                if (module == null) continue;
                var directory = new System.IO.FileInfo(module.FileName).Directory;
                // Maps a node image inside a runtime subfolder to the build folder, so
                // ...\0123456789abcdef\runtime\node.exe yields ...\0123456789abcdef.
                if (name == "node" && directory.Name == "runtime") directory = directory.Parent;
                result.Add(directory.FullName);
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (System.InvalidOperationException) { }
        }
        return result;
    }

    /// <summary>
    /// Each resource line is a 16-character build id, a tab at index 16, then one manifest line;
    /// shorter lines or lines without that tab are skipped. A missing resource gives an empty map,
    /// so a build without its own manifest can never match.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> LegacyInventory() {
        var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.Ordinal);
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("WorkshopLegacyInventory")) {
            if (stream == null) return result;
            using (var reader = new System.IO.StreamReader(stream)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    if (line.Length <= 17 || line[16] != '\t') continue;
                    var build = line.Substring(0, 16);
                    System.Collections.Generic.List<string> lines;
                    // Lines with the same build id are grouped in file order into one list.
                    if (!result.TryGetValue(build, out lines)) result.Add(build, lines = new System.Collections.Generic.List<string>());
                    lines.Add(line.Substring(17));
                }
            }
        }
        return result;
    }

    static bool MatchesInventory(System.IO.DirectoryInfo candidate, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> legacy) {
        var manifest = new System.IO.FileInfo(System.IO.Path.Combine(candidate.FullName, Inventory));
        System.Collections.Generic.IEnumerable<string> lines;
        // The build's own manifest takes priority over a legacy entry; a manifest that is a link
        // fails the match.
        if (manifest.Exists) {
            if (IsLink(manifest)) return false;
            lines = System.IO.File.ReadAllLines(manifest.FullName);
        } else {
            System.Collections.Generic.List<string> historic;
            if (!legacy.TryGetValue(candidate.Name, out historic)) return false;
            lines = historic;
        }
        var expected = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        var folders = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines) {
            // Each line must be 64 lowercase hex digits, a tab at index 64, then a path; one bad
            // line rejects the whole build.
            if (line.Length <= 65 || line[64] != '\t' || !Digest.IsMatch(line.Substring(0, 64))) return false;
            var relative = line.Substring(65).Replace('/', System.IO.Path.DirectorySeparatorChar);
            // Rooted paths, empty, "." or ".." segments, invalid name characters and duplicates
            // that differ only in case all reject the build, so no entry can point outside the
            // folder.
            if (System.IO.Path.IsPathRooted(relative) || relative.Split(System.IO.Path.DirectorySeparatorChar).Any(part => part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) || expected.ContainsKey(relative)) return false;
            expected.Add(relative, line.Substring(0, 64));
            // Records every ancestor folder as allowed; for example "runtime/lib/a.js" adds
            // runtime\lib and runtime.
            for (var parent = System.IO.Path.GetDirectoryName(relative); !string.IsNullOrEmpty(parent); parent = System.IO.Path.GetDirectoryName(parent)) folders.Add(parent);
        }
        // The manifest must list a launcher under one of the three names, plus the id and version
        // files.
        if (!expected.ContainsKey("Workshop.exe") && !expected.ContainsKey(BrandPaths.PreviousExecutable) && !expected.ContainsKey(BrandPaths.Executable) || !expected.ContainsKey("build-id.txt") || !expected.ContainsKey("version.txt")) return false;
        // CheckTree removes each file it has matched from expected, so an empty map afterwards
        // means no listed file was missing.
        using (var sha = System.Security.Cryptography.SHA256.Create()) return CheckTree(candidate, "", expected, folders, sha) && expected.Count == 0;
    }

    static readonly System.Text.RegularExpressions.Regex Digest = new System.Text.RegularExpressions.Regex("^[a-f0-9]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Fails on any link, unlisted folder, unlisted file or hash mismatch, recursing with the
    /// relative path as prefix and using one SHA256 instance for every file.
    /// </summary>
    static bool CheckTree(System.IO.DirectoryInfo folder, string prefix, System.Collections.Generic.Dictionary<string, string> expected, System.Collections.Generic.HashSet<string> folders, System.Security.Cryptography.SHA256 sha) {
        foreach (var entry in folder.EnumerateFileSystemInfos()) {
            if (IsLink(entry)) return false;
            var relative = System.IO.Path.Combine(prefix, entry.Name);
            var child = entry as System.IO.DirectoryInfo;
            if (child != null) {
                if (!folders.Contains(relative) || !CheckTree(child, relative, expected, folders, sha)) return false;
                continue;
            }
            // At the build root, the startup log files and the manifest are skipped without
            // hashing.
            if (string.IsNullOrEmpty(prefix) && (Logs.Contains(relative) || relative == Inventory)) continue;
            if (string.IsNullOrEmpty(prefix) && !expected.ContainsKey(relative)) {
                // An unlisted root executable under either old launcher name is accepted when its
                // bytes equal the embedded bridge.
                if ((relative == "Workshop.exe" || relative == BrandPaths.PreviousExecutable) && BrandPaths.IsBridge(entry.FullName)) continue;
                // An unlisted root marker named update-ready- plus 32 hex digits is accepted if it
                // has at most 8 bytes and reads "ready".
                if (System.Text.RegularExpressions.Regex.IsMatch(relative, @"\Aupdate-ready-[a-f0-9]{32}\.txt\z")
                    && ((System.IO.FileInfo)entry).Length <= 8 && System.IO.File.ReadAllText(entry.FullName).Trim() == "ready") continue;
            }
            string digest;
            if (!expected.TryGetValue(relative, out digest)) return false;
            using (var stream = System.IO.File.OpenRead(entry.FullName))
                if (!string.Equals(System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), digest, System.StringComparison.OrdinalIgnoreCase)) return false;
            expected.Remove(relative);
        }
        return true;
    }

    static readonly System.Text.RegularExpressions.Regex BuildId = new System.Text.RegularExpressions.Regex("^[a-f0-9]{16}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Collections.Generic.HashSet<string> Logs = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {
        "startup-status.txt", "startup-error.txt", "server-startup.log", "local-service-port.txt"
    };
}

static class BrandPaths {
    internal const string Name = "Braderex Studio";
    internal const string Executable = "Braderex Studio.exe";
    internal const string PreviousName = "EM Studio";
    internal const string PreviousExecutable = "EM Studio.exe";
    internal const string ReferralFile = "launcher-referral.txt";
    /// <summary>
    /// The code is 3 to 24 characters and starts with a letter or digit. A " (n)" copy suffix is
    /// allowed, and the result is uppercased; a name that does not match gives an empty string.
    /// </summary>
    internal static string ReferralFromInstaller(string executable) {
        var match = System.Text.RegularExpressions.Regex.Match(System.IO.Path.GetFileName(executable), @"\ABraderex-Studio-Setup--ref-([A-Z0-9][A-Z0-9_-]{2,23})(?: \(\d{1,4}\))?\.exe\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
    }
    /// <summary>
    /// Returns an empty string for a missing file, a file over 32 bytes, a link, IO errors, or
    /// content outside the code pattern. That pattern has no IgnoreCase, so only uppercase values
    /// pass.
    /// </summary>
    internal static string ReadReferral(string directory) {
        try {
            var file = new System.IO.FileInfo(System.IO.Path.Combine(directory, ReferralFile));
            if (!file.Exists || file.Length > 32 || (file.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) return "";
            var value = System.IO.File.ReadAllText(file.FullName).Trim();
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[A-Z0-9][A-Z0-9_-]{2,23}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) ? value : "";
        }
        catch (System.IO.IOException) { return ""; }
        catch (System.UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Maps either old folder name to a sibling with the previous brand name; a folder at a drive
    /// root and any other name come back as the full path unchanged.
    /// </summary>
    internal static string Target(string source) {
        var directory = new System.IO.DirectoryInfo(source);
        return string.Equals(directory.Name, "HassleWorkshop", System.StringComparison.OrdinalIgnoreCase) || string.Equals(directory.Name, "Hassle Workshop", System.StringComparison.OrdinalIgnoreCase)
            ? directory.Parent == null ? directory.FullName : System.IO.Path.Combine(directory.Parent.FullName, PreviousName)
            : directory.FullName;
    }

    /// <summary>
    /// Moves a fixed list of entries from source to destination; installation picks the
    /// launcher-folder list or the data-folder list. An entry that already exists at the
    /// destination is never replaced.
    /// </summary>
    internal static void MigrateData(string source, string destination, bool installation) {
        if (!System.IO.Directory.Exists(source) || string.Equals(source, destination, System.StringComparison.OrdinalIgnoreCase)) return;
        // A source or destination that is a link stops the migration before anything moves.
        if ((System.IO.File.GetAttributes(source) & System.IO.FileAttributes.ReparsePoint) != 0) return;
        System.IO.Directory.CreateDirectory(destination);
        if ((System.IO.File.GetAttributes(destination) & System.IO.FileAttributes.ReparsePoint) != 0) return;
        var names = installation
            ? new[] { ".game-path.txt", "launcher-preferences.json", "WebView", "media-cache" }
            : new[] { "palette.txt", "launch-profiles.json", "radio-library.json", "server-pings.json", "device.pem", "workshop-device.pem", "music-library" };
        foreach (var name in names) {
            var from = System.IO.Path.Combine(source, name);
            // workshop-device.pem lands as device.pem; because device.pem comes earlier in the
            // list, it wins when both exist.
            var to = System.IO.Path.Combine(destination, name == "workshop-device.pem" ? "device.pem" : name);
            if (System.IO.File.Exists(to) || System.IO.Directory.Exists(to) || (!System.IO.File.Exists(from) && !System.IO.Directory.Exists(from))) continue;
            if ((System.IO.File.GetAttributes(from) & System.IO.FileAttributes.ReparsePoint) != 0) continue;
            try {
                if (System.IO.File.Exists(from)) System.IO.File.Move(from, to); else System.IO.Directory.Move(from, to);
            }
            catch (System.IO.IOException) { if (!System.IO.File.Exists(to) && !System.IO.Directory.Exists(to) && name != "WebView" && name != "media-cache") throw; }
        }
    }

    /// <summary>
    /// Compares the file's SHA-256 with that of the embedded transition resource; a missing
    /// resource or file gives false.
    /// </summary>
    internal static bool IsBridge(string path) {
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("EMStudioTransition"))
        using (var sha = System.Security.Cryptography.SHA256.Create())
            if (stream == null || !System.IO.File.Exists(path)) return false;
            else using (var file = System.IO.File.OpenRead(path)) return System.BitConverter.ToString(sha.ComputeHash(file)) == System.BitConverter.ToString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// LOCALAPPDATA takes precedence; the special-folder lookup is used only when the variable is
    /// unset.
    /// </summary>
    internal static readonly string LocalData = System.Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
}
