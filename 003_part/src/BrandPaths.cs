/*
 * Holds the current and previous launcher names and file names, and reads a referral code from the
 * installer's file name or a small text file. It also moves user data from folders under earlier
 * names into the current ones. Target maps the oldest folder names to the previous-name folder,
 * and MigrateData moves the listed entries without overwriting. IsBridge recognises the transition
 * executable by hashing it against an embedded resource.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal static class BrandPaths
{
    internal const string Name = "Braderex Studio";
    internal const string Executable = Name + ".exe";
    internal const string PreviousName = "EM Studio";
    internal const string PreviousExecutable = PreviousName + ".exe";
    internal const string ReferralFile = "launcher-referral.txt";
    internal static string ReferralFromInstaller(string executable)
    {
        // Accepts a referral code of 3 to 24 letters, digits, underscores or hyphens, optionally
        // followed by a numbered copy suffix. For example, a name ending "--ref-abc12 (2).exe"
        // yields "ABC12".
        var match = Regex.Match(Path.GetFileName(executable),
            @"\ABraderex-Studio-Setup--ref-([A-Z0-9][A-Z0-9_-]{2,23})(?: \(\d{1,4}\))?\.exe\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Returns an empty string, not null, when the name does not match.
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
    }
    internal static string ReadReferral(string directory)
    {
        try
        {
            var file = new FileInfo(Path.Combine(directory, ReferralFile));
            // A file over 32 bytes or behind a link is ignored without being read.
            if (!file.Exists || file.Length > 32 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
                return "";
            var text = File.ReadAllText(file.FullName).Trim();
            // Unlike ReferralFromInstaller, this check is case-sensitive and does not uppercase,
            // so a lowercase code in the file is rejected.
            return Regex.IsMatch(text, @"\A[A-Z0-9][A-Z0-9_-]{2,23}\z",
                RegexOptions.CultureInvariant) ? text : "";
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return "";
    }
    /// <summary>
    /// Prefers the LOCALAPPDATA variable and falls back to the shell folder only when it is unset.
    /// </summary>
    internal static readonly string LocalData = Environment.GetEnvironmentVariable("LOCALAPPDATA")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    internal static string Target(string source)
    {
        var directory = new DirectoryInfo(source);
        // Either oldest folder name maps to a sibling folder with the previous name, and any other
        // folder maps to itself.
        return (string.Equals(directory.Name, "HassleWorkshop", StringComparison.OrdinalIgnoreCase)
            || string.Equals(directory.Name, "Hassle Workshop", StringComparison.OrdinalIgnoreCase))
            && directory.Parent != null
            ? Path.Combine(directory.Parent.FullName, PreviousName)
            : directory.FullName;
    }

    internal static void MigrateData(string source, string destination, bool installation)
    {
        if (!Directory.Exists(source) || string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return;
        // A link at the source or destination stops migration entirely. The destination is created
        // first so that its attributes can be read.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) return;
        Directory.CreateDirectory(destination);
        if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) return;
        string[] names = installation
            ? new[] { ".game-path.txt", "launcher-preferences.json", "WebView", "media-cache" }
            : new[] { "palette.txt", "launch-profiles.json", "radio-library.json",
                "server-pings.json", "device.pem", "workshop-device.pem", "music-library" };
        foreach (var name in names)
        {
            string old = Path.Combine(source, name);
            // The older device key is renamed to device.pem. If device.pem was already moved from
            // the source, the older key is skipped.
            string current = Path.Combine(destination,
                name == "workshop-device.pem" ? "device.pem" : name);
            // Existing destination entries are never overwritten, and listed names missing from
            // the source are skipped.
            if (File.Exists(current) || Directory.Exists(current)
                || (!File.Exists(old) && !Directory.Exists(old))) continue;
            if ((File.GetAttributes(old) & FileAttributes.ReparsePoint) != 0) continue;
            try { if (File.Exists(old)) File.Move(old, current); else Directory.Move(old, current); }
            catch (IOException)
            {
                // A failed move is ignored when the destination already exists or the entry is
                // WebView or media-cache. Any other failure propagates.
                if (!File.Exists(current) && !Directory.Exists(current)
                    && name != "WebView" && name != "media-cache") throw;
            }
        }
    }

    internal static bool IsBridge(string path)
    {
        using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("EMStudioTransition"))
        using (var sha = SHA256.Create())
        {
            // Returns false when the resource or the file is absent. Otherwise the file counts as
            // the transition executable when both SHA-256 digests are equal.
            if (resource == null || !File.Exists(path)) return false;
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)) == BitConverter.ToString(sha.ComputeHash(resource));
        }
    }
}
