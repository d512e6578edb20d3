/*
 * Stand-in for Node.js's node.exe on Windows: runs Debian's node with the same arguments, working
 * folder and standard streams, and exits with its code. It is managed, so Mono runs it directly,
 * and a zip keeps no run bit that a script would need.
 */
using System;
using System.Diagnostics;
using System.Linq;

static class NodeShim
{
    static int Main(string[] args)
    {
        var arguments = string.Join(" ", args.Select(arg => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        using (var node = Process.Start(new ProcessStartInfo("node", arguments) { UseShellExecute = false }))
        {
            node.WaitForExit();
            return node.ExitCode;
        }
    }
}
