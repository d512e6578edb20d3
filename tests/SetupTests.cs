/*
 * Runs the built Setup exe in a sandbox through Sandbox.Run and checks exit codes and the files
 * left behind. The cases cover payload verification, --update and --update-em into existing
 * folders, and a staged update committed once its build is marked loaded. They also cover a
 * referral taken from a renamed installer and the repair of a damaged build. In these cases exit 1
 * marks a refused request that leaves the new build absent, and 0 a success.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Setup's command line, through the real exe started by stubs/run.</summary>
public class SetupTests
{
    /// <summary>
    /// The built bridge exe; the update cases compare the launcher file written into the old folder
    /// byte for byte with it.
    /// </summary>
    static readonly string Bridge = Path.Combine(Built.Root, "002_part", "bin", "Debug", "Braderex-Update-Bridge.exe");

    [Fact]
    public void VerifyChecksThePayload()
    {
        using (var sandbox = new Sandbox()) Assert.Equal(0, sandbox.Run(Built.Setup, "--verify"));
    }

    [Fact]
    public void UpdateFromTheOldestFolderInstallsBesideItAndWritesTheBridge()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Path("HassleWorkshop");
            Directory.CreateDirectory(installation);
            // A build id other than the payload's is refused with exit 1, leaving the EM Studio
            // sibling absent or empty.
            Assert.Equal(1, sandbox.Run(Built.Setup, "--update", installation, "0000000000000000"));
            Assert.False(Directory.Exists(sandbox.Path("EM Studio")) && Directory.EnumerateFileSystemEntries(sandbox.Path("EM Studio")).Any());

            // With the payload's build, the install lands in the EM Studio sibling. The old folder
            // receives the bridge as Workshop.exe inside a subfolder named after the new build.
            Assert.Equal(0, sandbox.Run(Built.Setup, "--update", installation, Built.Build));
            Assert.True(File.Exists(sandbox.Path("EM Studio", Built.Build, "Braderex Studio.exe")));
            Assert.True(File.Exists(sandbox.Path("EM Studio", "Uninstall Braderex Studio.exe")));
            Assert.Equal(File.ReadAllBytes(Bridge), File.ReadAllBytes(Path.Combine(installation, Built.Build, "Workshop.exe")));
        }
    }

    [Fact]
    public void UpdateEmWritesTheBridgeUnderTheOldName()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Path("EM Studio");
            Directory.CreateDirectory(Path.Combine(installation, "0000000000000001"));
            File.WriteAllText(Path.Combine(installation, "0000000000000001", "EM Studio.exe"), "old launcher");
            // Here the earlier launcher is named EM Studio.exe, and --update-em writes the bridge
            // under that same name in the new build's subfolder.
            Assert.Equal(0, sandbox.Run(Built.Setup, "--update-em", installation, Built.Build));
            Assert.Equal(File.ReadAllBytes(Bridge), File.ReadAllBytes(Path.Combine(installation, Built.Build, "EM Studio.exe")));
        }
    }

    [Fact]
    public void StageThenCommitAfterTheProbeLoaded()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Path("Braderex Studio");
            // Two earlier builds, both marked loaded; the commit is expected to delete 0.8.0 and
            // keep 0.9.0 as a fallback.
            var oldest = Builds.Make(installation, "0000000000000008", "0.8.0", loaded: true);
            var fallback = Builds.Make(installation, "0000000000000009", "0.9.0", loaded: true);
            var version = Built.Payload("version.txt");
            // A version that does not match the payload's version.txt is refused, and no build
            // folder is staged.
            Assert.Equal(1, sandbox.Run(Built.Setup, "--stage-update", installation, Built.Build, "9.9.9"));
            Assert.False(Directory.Exists(Path.Combine(installation, Built.Build)));

            Assert.Equal(0, sandbox.Run(Built.Setup, "--stage-update", installation, Built.Build, version));
            Assert.True(File.Exists(Path.Combine(installation, Built.Build, "Braderex Studio.exe")));
            // Staging places the build but not the uninstaller, which appears only after
            // --commit-update.
            Assert.False(File.Exists(Path.Combine(installation, "Uninstall Braderex Studio.exe")));

            // Writing "loaded" into the staged build's startup-status.txt marks it as having
            // started before the commit is run.
            File.WriteAllText(Path.Combine(installation, Built.Build, "startup-status.txt"), "loaded");
            Assert.Equal(0, sandbox.Run(Built.Setup, "--commit-update", installation, Built.Build, version));
            Assert.True(File.Exists(Path.Combine(installation, "Uninstall Braderex Studio.exe")));
            Assert.False(Directory.Exists(oldest));
            Assert.True(Directory.Exists(fallback));
        }
    }

    [Fact]
    public void ReferralComesFromTheInstallersName()
    {
        using (var sandbox = new Sandbox())
        {
            // The " (2)" copy suffix is tolerated, and the referral code ends up uppercased in
            // launcher-referral.txt.
            var renamed = sandbox.Path("Braderex-Studio-Setup--ref-abc12 (2).exe");
            File.Copy(Built.Setup, renamed);
            var installation = sandbox.Path("Braderex Studio");
            Directory.CreateDirectory(installation);
            Assert.Equal(0, sandbox.Run(renamed, "--update", installation, Built.Build));
            Assert.Equal("ABC12", File.ReadAllText(Path.Combine(installation, "launcher-referral.txt")));
        }
    }

    [Fact]
    public void DamagedBuildIsMovedAsideAndReplaced()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Install();
            // Overwriting one payload file damages the build. Rerunning --update restores the file
            // and keeps exactly one .damaged-<build>-* folder that still holds the altered copy.
            var server = Path.Combine(installation, Built.Build, "runtime", "server.cjs");
            var original = File.ReadAllText(server);
            File.WriteAllText(server, "damaged");
            Assert.Equal(0, sandbox.Run(Built.Setup, "--update", installation, Built.Build));
            Assert.Equal(original, File.ReadAllText(server));
            var damaged = Directory.GetDirectories(installation, ".damaged-" + Built.Build + "-*").Single();
            Assert.Equal("damaged", File.ReadAllText(Path.Combine(damaged, "runtime", "server.cjs")));
        }
    }
}
