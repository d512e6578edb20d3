/*
 * Supplies the names and helpers that the rename relies on. It reads a referral token from an
 * installer file name or a short text file, redirects an old install folder, moves known settings
 * and caches without overwriting, and compares a file's SHA-256 hash with an embedded resource.
 * The referral readers return an empty string when nothing valid is found.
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

    /// <summary>
    /// A copy suffix such as " (2)" is allowed. The token is 3 to 24 letters, digits, underscores
    /// or hyphens, matched case-insensitively and then uppercased, so
    /// Braderex-Studio-Setup--ref-ab1 (2).exe gives AB1.
    /// </summary>
    internal static string ReferralFromInstaller(string executable)
    {
        // Omit the optional Setup, Chrome and Explorer numbering before
        // looking for the distribution token.
        var match = Regex.Match(
            Path.GetFileName(executable),
            @"\ABraderex-Studio-Setup--ref-([A-Z0-9][A-Z0-9_-]{2,23})(?: \(\d{1,4}\))?\.exe\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
    }

    internal static string ReadReferral(string directory)
    {
        try
        {
            var info = new FileInfo(Path.Combine(directory, ReferralFile));
            // Files over 32 bytes and reparse points such as links are rejected before any read.
            if (!info.Exists
                || info.Length > 32
                || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return "";
            var value = File.ReadAllText(info.FullName).Trim();
            // Unlike the installer pattern, this one is case-sensitive and the value is not
            // uppercased, so a lowercase token yields an empty string.
            return Regex.IsMatch(value, @"\A[A-Z0-9][A-Z0-9_-]{2,23}\z", RegexOptions.CultureInvariant)
                ? value
                : "";
        }
        catch (IOException)
        {
            return "";
        }
        catch (UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>
    /// The LOCALAPPDATA variable takes precedence, and the known-folder lookup is used only when it
    /// is unset.
    /// </summary>
    internal static readonly string LocalData =
        Environment.GetEnvironmentVariable("LOCALAPPDATA")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    internal static string Target(string source)
    {
        var info = new DirectoryInfo(source);
        // Only a folder named HassleWorkshop or Hassle Workshop, in any case, that has a parent
        // maps to the sibling EM Studio folder. Every other folder returns its full path.
        return (string.Equals(info.Name, "HassleWorkshop", StringComparison.OrdinalIgnoreCase)
                || string.Equals(info.Name, "Hassle Workshop", StringComparison.OrdinalIgnoreCase))
               && info.Parent != null
               ? Path.Combine(info.Parent.FullName, PreviousName)
               : info.FullName;
    }

    internal static void MigrateData(string source, string destination, bool installation)
    {
        // A missing source, or a source equal to the destination ignoring case, makes this a
        // no-op.
        if (!Directory.Exists(source)
            || string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            return;
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            return;
        // The destination is created before its attributes are read. A linked source or
        // destination stops the whole migration.
        Directory.CreateDirectory(destination);
        if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
            return;

        string[] names = installation
            ? new[] { ".game-path.txt", "launcher-preferences.json", "WebView", "media-cache" }
            : new[] { "palette.txt", "launch-profiles.json", "radio-library.json",
                      "server-pings.json", "device.pem", "workshop-device.pem", "music-library" };
        foreach (var name in names)
        {
            var from = Path.Combine(source, name);
            // workshop-device.pem is stored as device.pem. Because device.pem comes earlier in the
            // list, the workshop key moves only when neither folder already held a device.pem.
            var to = Path.Combine(destination, name == "workshop-device.pem" ? "device.pem" : name);
            // Items already at the destination are never overwritten, and items missing from the
            // source are skipped.
            if (File.Exists(to) || Directory.Exists(to)
                || !File.Exists(from) && !Directory.Exists(from)) continue;
            if ((File.GetAttributes(from) & FileAttributes.ReparsePoint) != 0) continue;
            try
            {
                if (File.Exists(from)) File.Move(from, to);
                else Directory.Move(from, to);
            }
            catch (IOException)
            {
                // WebView storage and the media cache are derived; another
                // process may be using a transient file without invalidating
                // every other migrated value.
                if (!File.Exists(to) && !Directory.Exists(to)
                    && name != "WebView" && name != "media-cache")
                    throw;
            }
        }
    }

    /// <summary>
    /// Returns true only when the file exists and its SHA-256 matches that of the embedded
    /// EMStudioTransition resource. A missing resource gives false.
    /// </summary>
    internal static bool IsBridge(string path)
    {
        using var resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("EMStudioTransition");
        using var sha = SHA256.Create();
        if (resource == null || !File.Exists(path)) return false;
        using var file = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(file))
               == BitConverter.ToString(sha.ComputeHash(resource));
    }
}
