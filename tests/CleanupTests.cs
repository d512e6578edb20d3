/*
 * Runs the launcher assembly's VersionCleanup on build folders made inside a Sandbox and judges
 * each outcome only by which folders still exist. Builds.Make gives each copy of the payload its
 * own id, version, inventory and optional loaded status, so the builds differ in id form, version,
 * startup status and whether their files still match the inventory.
 */
using System.IO;
using Xunit;

/// <summary>VersionCleanup's rules, as the launcher assembly holds them.</summary>
public class VersionCleanupTests
{
    [Fact]
    public void PruneDeletesOnlyVerifiedOlderBuildsAndKeepsTheFallback()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Path("Braderex Studio");
            // Read from the asserts below: the newest loaded build under the active one (1.9.0)
            // stays as fallback, while 1.9.5 (newer but never loaded) and 1.8.0 are removed.
            var active = Builds.Make(installation, "00000000000000a0", "2.0.0", loaded: true);
            var fallback = Builds.Make(installation, "0000000000000019", "1.9.0", loaded: true);
            var newerUnloaded = Builds.Make(installation, "0000000000000195", "1.9.5");
            var older = Builds.Make(installation, "0000000000000018", "1.8.0", loaded: true);
            var unlisted = Builds.Make(installation, "0000000000000017", "1.7.0");
            // This file is written after WriteInventory, so installed-files.txt does not list it
            // and the build no longer matches its inventory; the test expects such a build to be
            // kept.
            File.WriteAllText(Path.Combine(unlisted, "extra.txt"), "not listed");
            var changed = Builds.Make(installation, "0000000000000016", "1.6.0");
            // Appending changes the file's SHA-256, so its inventory line no longer matches; this
            // build must also survive.
            File.AppendAllText(Path.Combine(changed, "runtime", "server.cjs"), "//");
            // An id that is not sixteen hex digits; the test expects that folder to be left alone.
            var misnamed = Builds.Make(installation, "old-build", "1.5.0");

            VersionCleanup.AfterSuccessfulStartup(installation, active);
            Assert.True(Directory.Exists(fallback));
            Assert.False(Directory.Exists(newerUnloaded));
            Assert.False(Directory.Exists(older));
            Assert.True(Directory.Exists(unlisted));
            Assert.True(Directory.Exists(changed));
            Assert.True(Directory.Exists(misnamed));
            Assert.True(Directory.Exists(active));
        }
    }

    [Fact]
    public void LegacyBuildsMoveOnlyIntoAnEmStudioInstallation()
    {
        using (var sandbox = new Sandbox())
        {
            // The legacy build sits beside the installation in the sandbox; the first call names a
            // target folder of the other name and must leave the legacy build where it is.
            var legacy = Builds.Make(sandbox.Path("HassleWorkshop"), "0000000000000001", "1.0.0");
            Directory.CreateDirectory(sandbox.Path("Braderex Studio"));
            VersionCleanup.MoveLegacyBuilds(sandbox.Path("Braderex Studio"));
            Assert.True(Directory.Exists(legacy));

            // Only with this target name is the build moved under its id folder, together with its
            // exe, and the emptied legacy folder removed.
            Directory.CreateDirectory(sandbox.Path("EM Studio"));
            VersionCleanup.MoveLegacyBuilds(sandbox.Path("EM Studio"));
            Assert.False(Directory.Exists(sandbox.Path("HassleWorkshop")));
            Assert.True(File.Exists(sandbox.Path("EM Studio", "0000000000000001", "Braderex Studio.exe")));
        }
    }
}
