/*
 * Tests the self-update end to end. Serve starts a node script with the Setup to offer plus its
 * version and build, and Launch starts the installed payload build's launcher in the sandbox.
 * Tests read the launcher's output with WaitFor, send it commands such as ready or close, and
 * inspect the files and launcher-update.log left in the installation. The cases are: a newer build
 * staged and committed after ready, a rollback recorded as rejected when the probe closes first,
 * "current" when the served build matches the installed one, and a failure word for each flawed
 * release.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Self-update: an older build installed with Setup --update, the update-service stand-in serving
/// a newer Setup on this machine, the launcher started by stubs/run.
/// </summary>
public class UpdateTests
{
    static readonly string Service = Path.Combine(Built.Root, "stubs", "update-service", "server.cjs");

    /// <summary>
    /// Runs trust-certificate.sh once and waits for it to finish, before any test in the class
    /// starts a service.
    /// </summary>
    static UpdateTests()
    {
        using (var trust = Process.Start(new ProcessStartInfo(Path.Combine(Built.Root, "stubs", "update-service", "trust-certificate.sh")) { UseShellExecute = false }))
            trust.WaitForExit();
    }

    /// <summary>
    /// The node script receives the Setup path, version and build, then any extra arguments, such
    /// as the flaw name in FlawedReleasesGiveTheirFailureWords.
    /// </summary>
    static Session Serve(string script, string setup, string version, string build, params string[] more) =>
        Session.Node(script, new[] { setup, version, build }.Concat(more).ToArray());

    static Session Launch(Sandbox sandbox, string installation) =>
        sandbox.Start(Path.Combine(installation, Built.Build, "Braderex Studio.exe"));

    static string Log(string installation) => File.ReadAllText(Path.Combine(installation, "launcher-update.log"));

    [Fact]
    public void NewerBuildIsStagedProbedAndCommitted()
    {
        using (var sandbox = new Sandbox())
        using (Serve(Service, Built.NewerSetup, "1.1.0", Built.NewerBuild))
        {
            var installation = sandbox.Install();
            // Removing the uninstaller first lets the test see the commit write it again.
            File.Delete(Path.Combine(installation, "Uninstall Braderex Studio.exe"));
            using (var launcher = Launch(sandbox, installation))
            {
                // The old launcher never loads its page: the first page is the probe's.
                launcher.WaitFor("loaded http://127.0.0.1:", "/launcher?", 120);
                Assert.True(File.Exists(Path.Combine(installation, Built.NewerBuild, "Braderex Studio.exe")));
                launcher.Send("ready");
                // After ready the process exits 0, and the update log ends with "complete"
                // followed by the newer build.
                Assert.Equal(0, launcher.Exit(120));
                Assert.EndsWith("complete " + Built.NewerBuild, Log(installation));
                Assert.True(File.Exists(Path.Combine(installation, "Uninstall Braderex Studio.exe")));
                // The probe goes on as the running launcher.
                launcher.Send("palette:amber");
                Assert.True(Session.Eventually(() => File.Exists(sandbox.LocalData("Braderex Studio", "palette.txt"))));
            }
        }
    }

    [Fact]
    public void ProbeClosedBeforeReadyRollsBack()
    {
        using (var sandbox = new Sandbox())
        using (var service = Serve(Service, Built.NewerSetup, "1.1.0", Built.NewerBuild))
        {
            var installation = sandbox.Install();
            using (var launcher = Launch(sandbox, installation))
            {
                launcher.WaitFor("loaded http://127.0.0.1:", "/launcher?", 120);
                launcher.Send("close");
                // Closing the probe before ready brings back a page carrying launcherUpdate=1 and
                // launcherUpdateStatus=rollback, and the newer build is written to
                // launcher-update-rejected.txt.
                var restarted = launcher.WaitFor("loaded http://127.0.0.1:", "launcherUpdateStatus=rollback", 120);
                Assert.Contains("launcherUpdate=1", restarted);
                Assert.Equal(Built.NewerBuild, File.ReadAllText(Path.Combine(installation, "launcher-update-rejected.txt")));
                Assert.Contains(" rollback ", Log(installation));
            }
            using (var again = Launch(sandbox, installation))
                again.WaitFor("loaded http://127.0.0.1:", "launcherUpdateStatus=rollback", 120);
            // A second launch still reports rollback while the service logs a single download
            // request, so the rejected build is not fetched again.
            Assert.Single(service.Lines, line => line.StartsWith("GET /download/"));
        }
    }

    [Fact]
    public void RetryInTheWindowReportsCurrent()
    {
        using (var sandbox = new Sandbox())
        using (Serve(Service, Built.Setup, Built.Payload("version.txt"), Built.Build))
        {
            var installation = sandbox.Install();
            using (var launcher = Launch(sandbox, installation))
            {
                var page = launcher.WaitFor("loaded http://127.0.0.1:", "/launcher?");
                // The first page carries no launcherUpdate parameter; a retry sent after ready
                // reports check and then current.
                Assert.DoesNotContain("launcherUpdate", page);
                launcher.Send("ready");
                launcher.Send("retry-update");
                launcher.WaitFor("message launcher-update:check:0");
                launcher.WaitFor("message launcher-update:current:0");
            }
        }
    }

    [Fact]
    public void FlawedReleasesGiveTheirFailureWords()
    {
        var tampered = Path.Combine(Built.Root, "tests", "tampered-service.cjs");
        // Each pair holds the flaw passed to tampered-service.cjs and the status word expected on
        // the launcher page; for every flaw the newer build's folder must stay absent.
        foreach (var flaw in new[] { new[] { "signature", "failed" }, new[] { "hash", "invalid" }, new[] { "short", "interrupted" } })
            using (var sandbox = new Sandbox())
            using (Serve(tampered, Built.NewerSetup, "1.1.0", Built.NewerBuild, flaw[0]))
            {
                var installation = sandbox.Install();
                using (var launcher = Launch(sandbox, installation))
                    Assert.Contains("launcherUpdateStatus=" + flaw[1], launcher.WaitFor("loaded http://127.0.0.1:", "/launcher?", 120));
                Assert.False(Directory.Exists(Path.Combine(installation, Built.NewerBuild)));
            }
    }
}
