/*
 * Drives the installed uninstaller in a sandbox, either with --quiet or through its confirm dialog
 * answered with xdotool keys via Session.X. Each removal case installs the payload build plus an
 * extra build from Builds.Make whose server.cjs is then appended to. The checks expect the payload
 * build gone, the altered build kept and exactly one braderex-uninstall-* folder under the sandbox
 * tmp. A renamed uninstaller or an extra argument exits 1 and leaves everything in place.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The installed uninstaller, through its temporary copy.</summary>
public class UninstallTests
{
    const string Uninstaller = "Uninstall Braderex Studio.exe";

    /// <summary>An installation with the payload's build and a verified build whose file was changed since.</summary>
    static string Installation(Sandbox sandbox, out string changed)
    {
        var installation = sandbox.Install();
        changed = Builds.Make(installation, "0000000000000001", "0.1.0");
        // AssertRemoved expects this altered build to survive the uninstall, unlike the payload
        // build.
        File.AppendAllText(Path.Combine(changed, "runtime", "server.cjs"), "//");
        return installation;
    }

    static void AssertRemoved(Sandbox sandbox, string installation, string changed)
    {
        // Removal continues in the temporary copy after the started process has exited, so the
        // check polls with a limit of 60 instead of testing once.
        Assert.True(Session.Eventually(() => !Directory.Exists(Path.Combine(installation, Built.Build)), 60));
        Assert.True(Directory.Exists(changed));
        Assert.Single(Directory.GetDirectories(sandbox.Path("tmp"), "braderex-uninstall-*"));
    }

    [Fact]
    public void QuietRemovalGoesThroughTheTemporaryCopy()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = Installation(sandbox, out var changed);
            Assert.Equal(0, sandbox.Run(Path.Combine(installation, Uninstaller), "--quiet"));
            AssertRemoved(sandbox, installation, changed);
        }
    }

    [Fact]
    public void ConfirmDialogCancelsOrRemoves()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = Installation(sandbox, out var changed);
            // Escape comes first and must cancel, leaving the build and creating no temporary
            // folder; Return then confirms, and the AssertRemoved after the loop checks that
            // second pass.
            foreach (var key in new[] { "Escape", "Return" })
                using (var uninstall = sandbox.Start(Path.Combine(installation, Uninstaller)))
                {
                    Answer(key);
                    Assert.Equal(0, uninstall.Exit(30));
                    if (key == "Escape")
                    {
                        Assert.True(Directory.Exists(Path.Combine(installation, Built.Build)));
                        Assert.Empty(Directory.GetDirectories(sandbox.Path("tmp"), "braderex-uninstall-*"));
                    }
                }
            AssertRemoved(sandbox, installation, changed);
            // The copy then stops at the Windows shell, which Mono lacks, and says so.
            Answer("Return");
            Assert.True(Session.Eventually(() => Dialog == null));
        }
    }

    /// <summary>
    /// The id of the first visible window whose name ends in " Braderex Studio", or null when the
    /// search prints nothing.
    /// </summary>
    static string Dialog => Session.X("search --onlyvisible --name \" Braderex Studio$\"").Split('\n').FirstOrDefault(line => line.Length > 0);

    static void Answer(string key)
    {
        var dialog = Session.Poll(() => Dialog, 60);
        Assert.NotNull(dialog);
        Session.X("windowactivate --sync " + dialog);
        System.Threading.Thread.Sleep(500);
        Session.X("key " + key);
    }

    [Fact]
    public void RenamedCopyOrExtraArgumentsRemoveNothing()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Install();
            var renamed = Path.Combine(installation, "Uninstall.exe");
            File.Copy(Path.Combine(installation, Uninstaller), renamed);
            // Both refused runs exit 1, leave the sandbox tmp without any folder and keep the
            // payload build.
            Assert.Equal(1, sandbox.Run(renamed, "--quiet"));
            Assert.Equal(1, sandbox.Run(Path.Combine(installation, Uninstaller), "--quiet", "extra"));
            Assert.Empty(Directory.GetDirectories(sandbox.Path("tmp")));
            Assert.True(Directory.Exists(Path.Combine(installation, Built.Build)));
        }
    }
}
