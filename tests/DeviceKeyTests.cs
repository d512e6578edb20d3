/*
 * Runs the device-key exe through the sandbox's run script and checks its exit codes and, on
 * success, the two lines it prints. A created key's signature is verified in node's crypto module
 * over a rebuilt message, and a later open run must print the same public key. Each invalid input,
 * changed one at a time, must give its own exit code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>Braderex-DeviceKey through the real exe, with the TPM and CNG stand-ins.</summary>
public class DeviceKeyTests
{
    /// <summary>
    /// Valid defaults: a 64-character lowercase key id, a 48-character challenge and the device
    /// name as base64; the bad-input test changes one of them per run.
    /// </summary>
    static readonly string KeyId = new string('a', 64);
    static readonly string Challenge = new string('b', 48);
    static readonly string Device = Convert.ToBase64String(Encoding.UTF8.GetBytes("device-1"));

    /// <summary>
    /// code is set before the lines are read, so callers get it even when no output is expected. On
    /// exit 0 the poll waits up to 10 s for two lines and returns null if they never come;
    /// otherwise the condition Length &gt;= 0 is met at once and whatever lines exist are returned.
    /// </summary>
    static string[] Sign(Sandbox sandbox, string mode, out int code, string keyId = null, string challenge = null, string device = null)
    {
        using (var tool = sandbox.Start(Built.DeviceKey, keyId ?? KeyId, challenge ?? Challenge, device ?? Device, mode))
        {
            var exit = code = tool.Exit(60);
            return Session.Poll(() => tool.Lines.Length >= (exit == 0 ? 2 : 0) ? tool.Lines : null, 10);
        }
    }

    [Fact]
    public void CreateSignsAndOpenFindsTheSameKey()
    {
        using (var sandbox = new Sandbox())
        {
            var created = Sign(sandbox, "create", out var code);
            Assert.Equal(0, code);
            Assert.Equal(2, created.Length);
            Assert.Equal(64, Convert.FromBase64String(created[1]).Length);
            // Rebuilds the newline-joined text the tool must have signed: the fixed tag, the word
            // device, the challenge, the public key as printed and the decoded device name.
            var message = "braderex-device-v2\ndevice\n" + Challenge + "\n" + created[0] + "\ndevice-1";
            // node reads the key as SPKI DER and prints true only if the signature verifies; the
            // message travels as base64 so it survives the command line intact.
            var check = "const c=require('crypto');const [k,s,m]=process.argv.slice(1);process.stdout.write(String(c.verify('sha256',Buffer.from(m,'base64'),"
                + "{key:Buffer.from(k,'base64'),format:'der',type:'spki',dsaEncoding:'ieee-p1363'},Buffer.from(s,'base64'))))";
            using (var node = Process.Start(new ProcessStartInfo("node", "-e \"" + check + "\" " + created[0] + " " + created[1] + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(message)))
                { UseShellExecute = false, RedirectStandardOutput = true }))
                Assert.Equal("true", node.StandardOutput.ReadToEnd());

            // A second run in the same sandbox must find the stored key rather than make a new
            // one.
            var opened = Sign(sandbox, "open", out code);
            Assert.Equal(0, code);
            Assert.Equal(created[0], opened[0]);
        }
    }

    [Fact]
    public void MissingKeyAndBadInputHaveTheirExitCodes()
    {
        using (var sandbox = new Sandbox())
        {
            // In a fresh sandbox, open without a stored key exits 4; an uppercase id, a
            // 47-character challenge, invalid base64, base64 of bytes that are not valid UTF-8 and
            // an unknown mode each exit 2.
            Sign(sandbox, "open", out var code);
            Assert.Equal(4, code);
            Sign(sandbox, "create", out code, keyId: KeyId.ToUpperInvariant());
            Assert.Equal(2, code);
            Sign(sandbox, "create", out code, challenge: Challenge.Substring(1));
            Assert.Equal(2, code);
            Sign(sandbox, "create", out code, device: "not base64!");
            Assert.Equal(2, code);
            Sign(sandbox, "create", out code, device: Convert.ToBase64String(new byte[] { 0xff, 0xfe }));
            Assert.Equal(2, code);
            Sign(sandbox, "delete", out code);
            Assert.Equal(2, code);
        }
    }
}
