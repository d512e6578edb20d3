using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Paths of the built programs and the payload, found from the test assembly's folder.</summary>
static class Built
{
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
    internal static string Setup => Path.Combine(Root, "003_part", "bin", "Debug", "Braderex-Studio-Setup.exe");
    internal static string DeviceKey => Path.Combine(Root, "004_part", "bin", "Debug", "Braderex-DeviceKey.exe");
    internal static string Payload(string file) => File.ReadAllText(Path.Combine(Root, "003_part", "obj", "Debug", "payload", file)).Trim();
    internal static string Build => Payload("build-id.txt");
    internal static string NewerSetup => Path.Combine(Root, "003_part", "bin", "Newer", "Braderex-Studio-Setup.exe");
    internal static string NewerBuild => File.ReadAllText(Path.Combine(Root, "003_part", "obj", "Newer", "payload", "build-id.txt")).Trim();
}

/// <summary>
/// A temporary user (HOME, LOCALAPPDATA, TMPDIR, a BROWSER that records what it is handed) in
/// which the real programs are started through stubs/run.
/// </summary>
sealed class Sandbox : IDisposable
{
    internal readonly string Directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
    readonly List<Session> sessions = new List<Session>();

    internal Sandbox()
    {
        foreach (var folder in new[] { "home", "local", "tmp" }) System.IO.Directory.CreateDirectory(Path(folder));
        File.WriteAllText(Path("browser"), "#!/bin/sh\necho \"$1\" >> \"" + Path("opened.txt") + "\"\n");
        Process.Start("chmod", "+x \"" + Path("browser") + "\"").WaitForExit();
    }

    internal string Path(params string[] parts) => System.IO.Path.Combine(new[] { Directory }.Concat(parts).ToArray());
    internal string LocalData(params string[] parts) => System.IO.Path.Combine(new[] { Path("local") }.Concat(parts).ToArray());
    internal string Opened => File.Exists(Path("opened.txt")) ? File.ReadAllText(Path("opened.txt")) : "";

    internal Session Start(string program, params string[] arguments) => StartWithDesktop(program, null, arguments);

    /// <summary>Starts a program; desktop, when given, is a desktop folder for Mono to report.</summary>
    internal Session StartWithDesktop(string program, string desktop, params string[] arguments)
    {
        var start = new ProcessStartInfo(System.IO.Path.Combine(Built.Root, "stubs", "run"),
            string.Join(" ", new[] { program }.Concat(arguments).Select(argument => "\"" + argument + "\"")))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WorkingDirectory = Path("home")
        };
        start.EnvironmentVariables["HOME"] = Path("home");
        start.EnvironmentVariables["LOCALAPPDATA"] = Path("local");
        start.EnvironmentVariables["TMPDIR"] = Path("tmp");
        start.EnvironmentVariables["BROWSER"] = Path("browser");
        if (desktop != null) start.EnvironmentVariables["XDG_DESKTOP_DIR"] = desktop;
        var session = new Session(Process.Start(start));
        sessions.Add(session);
        return session;
    }

    /// <summary>Runs a program to its end and returns its exit code.</summary>
    internal int Run(string program, params string[] arguments)
    {
        using (var session = Start(program, arguments)) return session.Exit(120);
    }

    /// <summary>Installs the payload with Setup --update into a new installation folder.</summary>
    internal string Install()
    {
        var installation = Path("Braderex Studio");
        System.IO.Directory.CreateDirectory(installation);
        Assert.Equal(0, Run(Built.Setup, "--update", installation, Built.Build));
        return installation;
    }

    public void Dispose()
    {
        foreach (var session in sessions) session.Dispose();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>One started program: its output lines as they come, and its standard input.</summary>
sealed class Session : IDisposable
{
    internal readonly Process Process;
    readonly List<string> lines = new List<string>();
    bool disposed;

    internal Session(Process process)
    {
        Process = process;
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (sender, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>Starts node on a script with arguments, and waits for the line that tells its port.</summary>
    internal static Session Node(string script, params string[] arguments)
    {
        var node = new Session(Process.Start(new ProcessStartInfo("node", string.Join(" ", new[] { script }.Concat(arguments).Select(argument => "\"" + argument + "\"")))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true }));
        node.WaitFor("UPDATE_SERVICE_PORT=", seconds: 20);
        return node;
    }

    internal string[] Lines { get { lock (lines) return lines.ToArray(); } }

    /// <summary>Waits for an output line that starts with prefix (and holds part) and returns it.</summary>
    internal string WaitFor(string prefix, string part = "", int seconds = 60)
    {
        var line = Poll(() => Lines.FirstOrDefault(candidate => candidate.StartsWith(prefix, StringComparison.Ordinal) && candidate.Contains(part)), seconds);
        Assert.True(line != null, "no line starting with " + prefix + " in:\n" + string.Join("\n", Lines));
        return line;
    }

    internal void Send(string line)
    {
        Process.StandardInput.WriteLine(line);
        Process.StandardInput.Flush();
    }

    internal int Exit(int seconds)
    {
        // Only the bounded wait: a program it started may hold the output open.
        Assert.True(Process.WaitForExit(seconds * 1000), "still running");
        return Process.ExitCode;
    }

    /// <summary>Runs xdotool against the test display and returns what it prints.</summary>
    internal static string X(string arguments)
    {
        using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            var output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output;
        }
    }

    /// <summary>Visible windows as "id name" lines (names compared here: xdotool takes no Cyrillic from Mono).</summary>
    internal static string[] Windows()
    {
        var start = new ProcessStartInfo("sh", "-c 'for w in $(xdotool search --onlyvisible --name .); do echo \"$w $(xdotool getwindowname $w)\"; done'")
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
        using (var shell = Process.Start(start))
        {
            var output = shell.StandardOutput.ReadToEnd();
            shell.WaitForExit();
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>Waits for a visible window of that name and returns its id.</summary>
    internal static string Window(string name, int seconds = 60)
    {
        var window = Poll(() => Windows().FirstOrDefault(line => line.Substring(line.IndexOf(' ') + 1) == name), seconds);
        Assert.True(window != null, "no window " + name + " in:\n" + string.Join("\n", Windows()));
        return window.Split(' ')[0];
    }

    internal static T Poll<T>(Func<T> find, int seconds)
    {
        var clock = Stopwatch.StartNew();
        T found;
        while ((found = find()) == null && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
        return found;
    }

    internal static bool Eventually(Func<bool> condition, int seconds = 30) => Poll(() => condition() ? "yes" : null, seconds) != null;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Whatever this program started with the same input (a probe, a restarted launcher) reads
        // the close command; the program itself is ended if it is still running.
        try { Send("close"); Process.StandardInput.Close(); } catch (IOException) { } catch (InvalidOperationException) { }
        if (!Process.WaitForExit(5000)) try { Process.Kill(); } catch (InvalidOperationException) { }
        Process.Dispose();
    }
}

/// <summary>Builds of other versions, made from the payload with their own id and inventory.</summary>
static class Builds
{
    internal static string Make(string installation, string id, string version, bool loaded = false)
    {
        var source = Path.Combine(Built.Root, "003_part", "obj", "Debug", "payload");
        var build = Path.Combine(installation, id);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(build, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        File.WriteAllText(Path.Combine(build, "version.txt"), version);
        File.WriteAllText(Path.Combine(build, "build-id.txt"), id);
        WriteInventory(build);
        if (loaded) File.WriteAllText(Path.Combine(build, "startup-status.txt"), "loaded");
        return build;
    }

    internal static void WriteInventory(string build)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            File.WriteAllLines(Path.Combine(build, "installed-files.txt"), Directory.GetFiles(build, "*", SearchOption.AllDirectories)
                .Where(file => Path.GetFileName(file) != "installed-files.txt")
                .Select(file => BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant()
                    + "\t" + file.Substring(build.Length + 1)));
    }
}
