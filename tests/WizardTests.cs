using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>Setup's wizard, driven with the keyboard and mouse through xdotool as a user would.</summary>
public class WizardTests
{
    const string Title = "Мастер установки Braderex Studio";

    /// <summary>Types into the folder box of the wizard window and presses Next.</summary>
    static void Enter(string window, string text)
    {
        Session.X("windowactivate --sync " + window);
        Session.X("mousemove --window " + window + " 150 143 click 1");
        Thread.Sleep(300);
        Session.X("key ctrl+a BackSpace");
        Session.X("type --delay 10 \"" + text + "\"");
        Session.X("key Return");
    }

    /// <summary>Waits for the message box over the wizard (a second window of its title) and closes it.</summary>
    static void Refused()
    {
        var box = Session.Poll(() => Session.Windows().Where(line => line.EndsWith(" " + Title)).Skip(1).FirstOrDefault(), 30);
        Assert.NotNull(box);
        Session.X("windowactivate --sync " + box.Split(' ')[0]);
        Session.X("key Return");
        Assert.True(Session.Eventually(() => Session.Windows().Count(line => line.EndsWith(" " + Title)) == 1));
    }

    [Fact]
    public void WizardInstallsAndOpensTheLauncher()
    {
        using (var sandbox = new Sandbox())
        {
            var game = sandbox.Path("games", "Hassle Online");
            Directory.CreateDirectory(Path.Combine(game, "HassleOnline", "Content", "Paks"));
            File.WriteAllText(Path.Combine(game, "HassleOnline.exe"), "");
            Directory.CreateDirectory(sandbox.Path("no-game"));
            var target = sandbox.Path("apps", "Braderex Studio");
            using (var setup = sandbox.Start(Built.Setup))
            {
                var window = Session.Window(Title);
                Session.X("windowactivate --sync " + window);
                Session.X("key Return");
                Session.Window("Папка установки");
                Enter(window, "relative/folder");
                Refused();
                Enter(window, target);
                Session.Window("Папка игры");
                Enter(window, sandbox.Path("no-game"));
                Refused();
                Enter(window, game);
                Session.Window("Установка завершена");
                Session.X("windowactivate --sync " + window);
                Session.X("key Return");
                Assert.Equal(0, setup.Exit(30));
                // The box was ticked: the installed launcher opens, writing to the same output.
                setup.WaitFor("loaded http://127.0.0.1:", "/launcher?");
            }
            Assert.True(File.Exists(Path.Combine(target, Built.Build, "Braderex Studio.exe")));
            Assert.True(File.Exists(Path.Combine(target, "Uninstall Braderex Studio.exe")));
            Assert.Equal(game, File.ReadAllText(Path.Combine(target, ".game-path.txt")));

            // Again into the same folder: the saved game folder holds the game, so its page is skipped.
            using (var setup = sandbox.Start(Built.Setup))
            {
                var window = Session.Window(Title);
                Session.X("windowactivate --sync " + window);
                Session.X("key Return");
                Session.Window("Папка установки");
                Enter(window, target);
                // One Next from the launcher folder reaches the end only when the game page is skipped.
                Session.Window("Установка завершена");
            }
        }
    }
}
