using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>The installed launcher, started by stubs/run under Xvfb and driven through the WebView2 stand-in.</summary>
public class LauncherTests
{
    /// <summary>
    /// The launcher exe sits inside the folder named by the current build id.
    /// </summary>
    static string Launcher(string installation) => Path.Combine(installation, Built.Build, "Braderex Studio.exe");

    /// <summary>
    /// Waits for a loaded line on the loopback service whose text holds path, then drops the seven
    /// characters of "loaded " and parses the rest; "/launcher?" does not match "/launcher-v2?".
    /// </summary>
    static Uri Page(Session launcher, string path = "/launcher?") => new Uri(launcher.WaitFor("loaded http://127.0.0.1:", path).Substring(7));

    /// <summary>
    /// True when something accepts a TCP connection on that loopback port; used to see that the
    /// service has stopped.
    /// </summary>
    static bool Answers(int port)
    {
        try { using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return true; } }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void StartMigratesDataAndPassesStateToThePage()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Install();
            // Data sits in two older local-data folders and in the current one; the palette is
            // expected to be carried over, while the existing launch-profiles.json must win over
            // the legacy one.
            Directory.CreateDirectory(sandbox.LocalData("EM Studio"));
            File.WriteAllText(sandbox.LocalData("EM Studio", "palette.txt"), "mint");
            Directory.CreateDirectory(sandbox.LocalData("HassleWorkshop"));
            File.WriteAllText(sandbox.LocalData("HassleWorkshop", "launch-profiles.json"), "old");
            Directory.CreateDirectory(sandbox.LocalData("Braderex Studio"));
            File.WriteAllText(sandbox.LocalData("Braderex Studio", "launch-profiles.json"), "new");
            File.WriteAllText(Path.Combine(installation, "launcher-preferences.json"), "{\"palette\":\"mint\"}");
            File.WriteAllText(Path.Combine(installation, "launcher-referral.txt"), "ABC12");
            // The port expected from the build id: the first four hex digits mod 18000 plus 43000,
            // so an id starting 00a0 gives 43000 + 160 = 43160. Holding that port with a listener
            // forces the launcher onto another port, which it must record in
            // local-service-port.txt.
            var buildPort = 43000 + Convert.ToInt32(Built.Build.Substring(0, 4), 16) % 18000;
            var taken = new TcpListener(IPAddress.Loopback, buildPort);
            taken.Start();
            int port;
            try
            {
                // Disposing this session sends close to the launcher before the second start.
                using (var launcher = sandbox.Start(Launcher(installation)))
                {
                    var page = Page(launcher);
                    port = page.Port;
                    Assert.NotEqual(buildPort, port);
                    Assert.Equal(port.ToString(), File.ReadAllText(Path.Combine(installation, Built.Build, "local-service-port.txt")));
                    Assert.Contains("theme=mint", page.Query);
                    Assert.Contains("preferences=" + Uri.EscapeDataString("{\"palette\":\"mint\"}"), page.Query);
                    Assert.Contains("referral=ABC12", page.Query);
                    Assert.Contains("launcherUpdateStatus=failed", page.Query);
                    Assert.Equal("mint", File.ReadAllText(sandbox.LocalData("Braderex Studio", "palette.txt")));
                    Assert.Equal("new", File.ReadAllText(sandbox.LocalData("Braderex Studio", "launch-profiles.json")));
                }
            }
            finally { taken.Stop(); }

            // With the listener stopped, a --v2 start must reuse the port the first run recorded
            // and load the v2 page.
            using (var launcher = sandbox.Start(Launcher(installation), "--v2"))
                Assert.Equal(port, Page(launcher, "/launcher-v2?").Port);
        }
    }

    [Fact]
    public void RetryAfterAFailedFirstLoadOpensThePage()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Install();
            var node = Path.Combine(installation, Built.Build, "runtime", "node.exe");
            File.Move(node, node + ".away");
            using (var launcher = sandbox.Start(Launcher(installation)))
            {
                // No service is started without node.exe, so the first page load fails after the
                // WebView is set up; with the service back, retry opens the page.
                launcher.WaitFor("failed http://127.0.0.1:", "/launcher?");
                File.Move(node + ".away", node);
                Thread.Sleep(1000);
                // A real pointer click through xdotool inside the launcher window, found by its
                // title; a fresh loaded line for the page then proves that the retry worked.
                Session.X("mousemove --window " + Session.Window("Braderex Studio") + " 141 195 click 1");
                Page(launcher);
                // A successful retry must leave no startup-error.txt behind.
                Assert.False(File.Exists(Path.Combine(installation, Built.Build, "startup-error.txt")));
            }
        }
    }

    [Fact]
    public void PageCommandsReachTheWindow()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Install();
            // Two older loaded builds: once the page reports ready, the oldest must be deleted and
            // the newer one kept as fallback.
            var oldest = Builds.Make(installation, "0000000000000001", "0.1.0", loaded: true);
            var fallback = Builds.Make(installation, "0000000000000002", "0.2.0", loaded: true);
            var status = Path.Combine(installation, Built.Build, "startup-status.txt");
            using (var launcher = sandbox.Start(Launcher(installation)))
            {
                var port = Page(launcher).Port;
                // With no saved preferences the import was tried, each origin given up in turn.
                Assert.Contains(launcher.Lines, line => line.EndsWith("/workshop-preferences-import"));

                // ready-error must give a 1250x825 window and write no startup-status.txt; only
                // ready writes "loaded" and triggers the cleanup.
                launcher.Send("ready-error");
                Assert.True(Session.Eventually(() => Session.X("search --onlyvisible --name \"^Braderex Studio$\" getwindowgeometry").Contains("1250x825")));
                Assert.False(File.Exists(status));
                launcher.Send("ready");
                Assert.True(Session.Eventually(() => File.Exists(status) && File.ReadAllText(status) == "loaded"));
                Assert.True(Session.Eventually(() => !Directory.Exists(oldest)));
                Assert.True(Directory.Exists(fallback));

                launcher.Send("minimize");
                launcher.WaitFor("message window-hidden");
                launcher.Send("maximize");
                launcher.WaitFor("message window-visible");

                launcher.Send("drag");
                // drag is only sent, not checked; palette:mint writes palette.txt in local data
                // and preferences writes launcher-preferences.json in the installation, each
                // holding the text after the first colon.
                launcher.Send("palette:mint");
                Assert.True(Session.Eventually(() => File.Exists(sandbox.LocalData("Braderex Studio", "palette.txt"))));
                Assert.Equal("mint", File.ReadAllText(sandbox.LocalData("Braderex Studio", "palette.txt")));
                launcher.Send("preferences:{\"volume\":3}");
                Assert.True(Session.Eventually(() => File.Exists(Path.Combine(installation, "launcher-preferences.json"))));
                Assert.Equal("{\"volume\":3}", File.ReadAllText(Path.Combine(installation, "launcher-preferences.json")));

                // queue-notice carries a server and a place; a window titled with the second
                // notice must appear, and none for server 0.
                launcher.Send("queue-notice:0:1");
                launcher.Send("queue-notice:12:40");
                Session.Window("Сервер 12. Ваше место — 40.");
                Assert.DoesNotContain(Session.Windows(), line => line.Contains("Сервер 0."));

                // close must end the launcher with exit code 0 and stop its local service from
                // answering on the port.
                launcher.Send("close");
                Assert.Equal(0, launcher.Exit(30));
                Assert.True(Session.Eventually(() => !Answers(port)), "the service still answers");
            }
        }
    }

    [Fact]
    public void FolderCommandPostsTheChosenFolder()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Install();
            // The desktop is handed over as XDG_DESKTOP_DIR so Mono reports it; the keystrokes in
            // the dialog are expected to pick it, and the launcher posts it back as folder:<path>.
            var desktop = sandbox.Path("home", "Desktop");
            Directory.CreateDirectory(desktop);
            using (var launcher = sandbox.StartWithDesktop(Launcher(installation), desktop))
            {
                Page(launcher);
                launcher.Send("ready");
                launcher.Send("folder");
                var dialog = Session.Poll(() => Session.X("search --onlyvisible --name \"Browse For Folder\"").Split('\n').FirstOrDefault(line => line.Length > 0), 30);
                Assert.NotNull(dialog);
                Session.X("windowactivate --sync " + dialog);
                Session.X("key --delay 300 Down Down Return");
                Assert.Equal("message folder:" + desktop, launcher.WaitFor("message folder:"));
            }
        }
    }

    /// <summary>
    /// Mono 6.8 finds xdg-open for Process.Start with UseShellExecute but never runs it, so no
    /// address reaches the URL handler here (README); the filter and the window still work.
    /// </summary>
    [Fact]
    public void LinksLeaveThePageWhereItIs()
    {
        using (var sandbox = new Sandbox())
        {
            var installation = sandbox.Install();
            using (var launcher = sandbox.Start(Launcher(installation)))
            {
                // navigate lines stand for the page following a link and new-window lines for it
                // opening one. Neither /help nor the external address may load, and the first page
                // must load only once, so only the v2 address on the same port is followed.
                var port = Page(launcher).Port;
                launcher.Send("navigate http://127.0.0.1:" + port + "/help");
                launcher.Send("new-window https://t.me/braderex");
                launcher.Send("new-window https://example.org/");
                launcher.Send("navigate http://127.0.0.1:" + port + "/launcher-v2?theme=sky");
                launcher.WaitFor("loaded http://127.0.0.1:" + port + "/launcher-v2");
                Assert.Single(launcher.Lines, line => line.StartsWith("loaded http://127.0.0.1:" + port + "/launcher?"));
                Assert.DoesNotContain(launcher.Lines, line => line.Contains("/help") || line.Contains("example.org"));
            }
        }
    }

    [Fact]
    public void BridgeStartsTheLauncherWhichRemovesIt()
    {
        using (var sandbox = new Sandbox())
        {
            // Setup installs into a folder with the legacy name, which supplies the bridge exe; a
            // file that is not the bridge, at the matching path in the other installation, must
            // survive.
            var legacy = sandbox.Path("HassleWorkshop");
            Directory.CreateDirectory(legacy);
            Assert.Equal(0, sandbox.Run(Built.Setup, "--update", legacy, Built.Build));
            var bridge = Path.Combine(legacy, Built.Build, "Workshop.exe");
            var foreign = sandbox.Path("EM Studio", Built.Build, "EM Studio.exe");
            File.WriteAllText(foreign, "not the bridge");
            using (var started = sandbox.Start(bridge))
            {
                Page(started);
                // Once the page has loaded, the bridge's own build folder is expected to
                // disappear.
                Assert.True(Session.Eventually(() => !Directory.Exists(Path.GetDirectoryName(bridge))));
                Assert.True(File.Exists(foreign));
            }
        }
    }
}
