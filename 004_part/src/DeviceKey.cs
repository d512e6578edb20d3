/*
 * Validates four arguments, confirms through TPM Base Services that a version 2.0 chip answers,
 * then opens or creates a named P-256 signing key in the platform crypto provider. Main signs a
 * newline-joined message of a fixed prefix, the challenge, the exported public key and the decoded
 * device identity with SHA-256. It then writes the key and the signature as two base64 lines. The
 * public key is exported before signing because it is part of the signed message.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class DeviceKey {
    /// <summary>
    /// Only lowercase hex passes, so a key id in uppercase can never name a second key.
    /// </summary>
    private static readonly Regex KeyId = new Regex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
    private static readonly Regex Challenge = new Regex(@"\A[a-f0-9]{48}\z", RegexOptions.CultureInvariant);
    private static readonly CngProvider Provider = new CngProvider("Microsoft Platform Crypto Provider");
    private const uint TpmNotFound = 0x8028400F;
    private const uint TpmDeviceNotReady = 0x80090030;
    private const uint TpmVersion20 = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct TpmDeviceInfo {
        public uint StructVersion, TpmVersion, InterfaceType, ImplementationRevision;
    }

    [DllImport("tbs.dll", ExactSpelling = true)]
    private static extern uint Tbsi_GetDeviceInfo(uint size, out TpmDeviceInfo info);

    static int Main(string[] args) {
        if (args.Length != 4 || !KeyId.IsMatch(args[0]) || !Challenge.IsMatch(args[1]))
            return 2;
        if (args[2].Length > 1024 || (args[3] != "open" && args[3] != "create"))
            return 2;
        try {
            TpmDeviceInfo info;
            // Exit 5 covers a missing chip, a chip that is not ready, or one reporting a version
            // other than 2.0. Any other nonzero status is thrown and ends as exit 3 in the catch
            // below.
            var result = Tbsi_GetDeviceInfo((uint)Marshal.SizeOf(typeof(TpmDeviceInfo)), out info);
            if (result == TpmNotFound || result == TpmDeviceNotReady ||
                (result == 0 && info.TpmVersion != TpmVersion20)) return 5;
            if (result != 0) throw new CryptographicException(unchecked((int)result));
            // The throwing UTF-8 decoder turns invalid bytes into an ArgumentException subtype, so
            // they exit 2 just like malformed base64.
            var deviceId = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(args[2]));
            var name = "BraderexStudio.Device." + args[0];
            // Checking first means a missing key in open mode exits 4 rather than surfacing as a
            // generic exit 3.
            if (args[3] == "open" && !CngKey.Exists(name, Provider)) return 4;
            using (var key = args[3] == "open" ? CngKey.Open(name, Provider) : OpenOrCreate(name))
            using (ECDsaCng ecdsa = new ECDsaCng(key)) {
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                var publicKey = ExportPublicKey(key);
                var data = Encoding.UTF8.GetBytes("braderex-device-v2\ndevice\n" + args[1] +
                    "\n" + publicKey + "\n" + deviceId);
                var signature = ecdsa.SignData(data);
                // ECDsaCng returns r and s concatenated, 32 bytes each for P-256.
                if (signature.Length != 64) throw new CryptographicException("Invalid P-256 signature");
                Console.WriteLine(publicKey);
                Console.WriteLine(Convert.ToBase64String(signature));
            }
            return 0;
        } catch (CryptographicException error) {
            if (error.HResult == unchecked((int)TpmDeviceNotReady)) return 5;
            Console.Error.WriteLine(error.HResult.ToString("x8", CultureInfo.InvariantCulture));
            return 3;
        } catch (ArgumentException) { return 2;
        } catch (FormatException) { return 2; }
    }

    /// <summary>
    /// If Create fails but the key exists by the time of the second check, that key is opened; any
    /// other failure is rethrown.
    /// </summary>
    private static CngKey OpenOrCreate(string name) {
        if (CngKey.Exists(name, Provider)) return CngKey.Open(name, Provider);
        var parameters = new CngKeyCreationParameters {
            Provider = Provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing
        };
        try { return CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters); }
        catch (CryptographicException) {
            if (CngKey.Exists(name, Provider)) return CngKey.Open(name, Provider);
            throw;
        }
    }

    internal static string ExportPublicKey(CngKey key) {
        var blob = key.Export(CngKeyBlobFormat.EccPublicBlob);
        if (blob.Length != 72 || BitConverter.ToUInt32(blob, 0) != 0x31534345 ||
            BitConverter.ToUInt32(blob, 4) != 32)
            throw new CryptographicException("Invalid P-256 public key");
        byte[] spki = {
            0x30,0x59,0x30,0x13,0x06,0x07,0x2a,0x86,0x48,0xce,0x3d,0x02,0x01,
            0x06,0x08,0x2a,0x86,0x48,0xce,0x3d,0x03,0x01,0x07,0x03,0x42,0x00,0x04
        };
        // The 64 bytes of X and Y that follow the 8-byte blob header are appended to the 27-byte
        // fixed prefix, giving 91 bytes before base64.
        var full = new byte[spki.Length + 64];
        Buffer.BlockCopy(spki, 0, full, 0, spki.Length);
        Buffer.BlockCopy(blob, 8, full, spki.Length, 64);
        return Convert.ToBase64String(full);
    }
}
