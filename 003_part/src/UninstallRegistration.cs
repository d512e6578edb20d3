/*
 * Writes and removes a per-user uninstall entry under HKEY_CURRENT_USER whose subkey name is a
 * hash of the install folder. Register points the uninstall commands at the uninstaller inside
 * that folder. Remove first deletes matching shortcuts through the WScript.Shell COM object and
 * only then deletes the registry key.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;

internal static class UninstallRegistration
{
    internal const string Executable = "Uninstall Braderex Studio.exe";
    private const string RegistryFolder = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

    private static string Key(string directory)
    {
        // Strips the "Local\" prefix, leaving "HassleWorkshop-Uninstall-" plus 64 hex digits, so
        // the same folder always maps to the same subkey.
        return RegistryFolder + InstallationLock.Name(directory, "Uninstall").Substring("Local\\".Length);
    }

    internal static bool Exists(string directory)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(Key(directory));
        // OpenSubKey returns null for a missing key, so absence gives false rather than an
        // exception.
        return key != null;
    }

    internal static void Register(string directory, string launcher)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(Key(directory));
        // Quoted so a path containing spaces is read as one command.
        string command = "\"" + Path.Combine(directory, Executable) + "\"";
        key.SetValue("DisplayName", "Braderex Studio");
        // Throws if version.txt is missing beside the launcher, after DisplayName is already
        // written.
        key.SetValue("DisplayVersion", File.ReadAllText(Path.Combine(Path.GetDirectoryName(launcher), "version.txt")).Trim());
        // ",0" selects the first icon resource in the launcher.
        key.SetValue("DisplayIcon", "\"" + launcher + "\",0");
        key.SetValue("InstallLocation", directory);
        key.SetValue("UninstallString", command);
        key.SetValue("QuietUninstallString", command + " --quiet");
        // Makes the installed-programs list offer only Uninstall.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    internal static void Remove(string directory)
    {
        // Passing true makes this throw if the ProgID is not registered.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        try
        {
            foreach (Environment.SpecialFolder folderKind in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                string folder = Environment.GetFolderPath(folderKind);
                if (string.IsNullOrEmpty(folder)) continue;
                foreach (string name in new[] { "Braderex Studio", "EM Studio", "Hassle Workshop" })
                {
                    string file = Path.Combine(folder, name + ".lnk");
                    // Same-named shortcuts that point elsewhere are left alone.
                    if (IsManagedShortcut(shell, file, directory)) File.Delete(file);
                }
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
        // Passing false means an already-missing key raises no error.
        Registry.CurrentUser.DeleteSubKey(Key(directory), false);
    }

    internal static bool IsManagedShortcut(dynamic shell, string file, string directory)
    {
        // Missing files and reparse points return false and are never opened.
        if (!File.Exists(file) || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) return false;
        dynamic link = shell.CreateShortcut(file);
        try
        {
            string target = link.TargetPath;
            if (!Path.IsPathRooted(target)) return false;
            string fullTarget = Path.GetFullPath(target);
            // The trailing separator stops "C:\App" from matching "C:\AppOld\Workshop.exe".
            string normalizedDirectory = directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fileName = Path.GetFileName(fullTarget);
            return fullTarget.StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase)
                && (string.Equals(fileName, "Workshop.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "EM Studio.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, "Braderex Studio.exe", StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }
}
