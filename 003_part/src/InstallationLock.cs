/*
 * Derives a stable name from a folder path and an operation label using SHA-256.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class InstallationLock
{
    internal static string Name(string directory, string operation)
    {
        // Case and trailing separators are normalized, so "c:\app\" and "C:\APP" hash alike.
        string fullPath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        using SHA256 hash = SHA256.Create();
        return "Local\\HassleWorkshop-" + operation + "-"
            + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(fullPath))).Replace("-", "");
    }
}
