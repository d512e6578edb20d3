/*
 * Starts the renamed executable with --finish-update, using the executable's own folder as the
 * working directory.
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class UpdateTransition
{
    private static void Main()
    {
        var install = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // A parent named Hassle Workshop is swapped for its sibling EM Studio folder, and this
        // folder's name is kept.
        string target = Path.Combine(BrandPaths.Target(install.Parent.FullName), install.Name, BrandPaths.Executable);
        var psi = new ProcessStartInfo(target, "--finish-update");
        psi.WorkingDirectory = Path.GetDirectoryName(target);
        psi.UseShellExecute = false;
        Process.Start(psi);
    }
}
