/*
 * Parses a one-line release manifest of eight space-separated fields, verifies its RSA SHA-256
 * signature with a key chosen by the manifest's key id, and returns a LauncherRelease. Keys and
 * trusted publisher hashes come from prefixed lines of an embedded ASCII resource, read through
 * Values. IsNewer compares the verified release with the running version and build.
 * IsTrustedInstaller first matches the installer's signing certificate hash against the listed
 * publishers, then has WinVerifyTrust validate the file signature.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

internal static class ReleaseTrust {
  /// <summary>
  /// Each part is 0 or up to five digits with no leading zero, so "1.02.3" fails and no part can
  /// overflow Version.TryParse.
  /// </summary>
  private static readonly Regex VersionFormat=
      new Regex(@"\A(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\z");
  internal static readonly Regex BuildFormat=new Regex(@"\A[a-f0-9]{16}\z");
  /// <summary>
  /// Same lowercase 64-hex form that Hash returns.
  /// </summary>
  private static readonly Regex Digest=new Regex(@"\A[a-f0-9]{64}\z");

  /// <summary>
  /// Passed by reference to WinVerifyTrust, so the field order and types define the unmanaged
  /// layout and must not be reordered.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct TrustData {
    public uint Size;
    public IntPtr Policy;
    public IntPtr Client;
    public uint UI;
    public uint Revocation;
    public uint Choice;
    public IntPtr File;
    public uint StateAction;
    public IntPtr State;
    public IntPtr Url;
    public uint Flags;
    public uint Context;
    public IntPtr SignatureSettings;
  }

  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct TrustFile {
    public uint Size;
    [MarshalAs(UnmanagedType.LPWStr)] public string Path;
    public IntPtr Handle;
    public IntPtr Subject;
  }

  [DllImport("wintrust.dll", ExactSpelling = true)]
  private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

  /// <summary>
  /// Returns the remainder of every resource line that starts with prefix, with any CR removed. For
  /// example, "publisher ab12" with prefix "publisher " yields "ab12". A missing resource yields an
  /// empty array.
  /// </summary>
  private static string[] Values(string prefix) {
    using (var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("EMStudioReleaseTrust"))
     {
      if (stream==null) return new string[0];
      using (var reader=new StreamReader(stream, Encoding.ASCII))
        return reader.ReadToEnd().Split('\n')
            .Select(line=>line.TrimEnd('\r'))
            .Where(line=>line.StartsWith(prefix, StringComparison.Ordinal))
            .Select(line=>line.Substring(prefix.Length)).ToArray(); }
  }

  internal static LauncherRelease VerifyManifest(
      string envelope, Func<string, string> keyFor=null) {
    string[] fields=
        envelope.TrimEnd('\r','\n').Split(' ');
    Version version; long size;
    if (fields.Length!=8 || fields[0]!="EM-STUDIO-2" ||
        !VersionFormat.IsMatch(fields[1]) ||
        !Version.TryParse(fields[1], out version) ||
        !BuildFormat.IsMatch(fields[2]) ||
        !Digest.IsMatch(fields[3]) ||
        !long.TryParse(fields[4], NumberStyles.None,
            CultureInfo.InvariantCulture, out size) ||
        fields[4]!=size.ToString(CultureInfo.InvariantCulture) ||
        size<=0 || size>256L*1024*1024 ||
        fields[5]!="windows-x64" ||
        !Regex.IsMatch(fields[6], @"\A[a-z0-9-]{1,32}\z"))
      throw new InvalidDataException("manifest-format");
    // The trailing space stops id "ab" from matching "key abc" lines. SingleOrDefault throws if an
    // id appears twice.
    var key=(keyFor==null) ? Values("key "+fields[6]+" ").SingleOrDefault()
                           : keyFor(fields[6]);
    if (key==null) throw new InvalidDataException("manifest-key");
    try {
      using (var rsa=new RSACryptoServiceProvider(2048, new CspParameters(24))
                 {PersistKeyInCsp=false}) {
        rsa.FromXmlString(key);
        // The signed bytes are the envelope without its final signature field.
        var data=Encoding.ASCII.GetBytes(string.Join(" ", fields.Take(7)));
        if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"),
                Convert.FromBase64String(fields[7])))
          throw new InvalidDataException("manifest-signature");
      }
    } catch (FormatException) {
      throw new InvalidDataException("manifest-signature");
    } catch (CryptographicException) {
      throw new InvalidDataException("manifest-signature");
    }
    return new LauncherRelease {Version=version, Build=fields[2],
        Hash=fields[3], Size=size};
  }

  /// <summary>
  /// Throws on a downgrade, on a rebuilt same version, or on a higher version that reuses the
  /// current build. An identical version and build returns false.
  /// </summary>
  internal static bool IsNewer(LauncherRelease release, Version current,
      string currentBuild) {
    if (release.Version<current ||
        (release.Version==current && release.Build!=currentBuild) ||
        (release.Version>current && release.Build==currentBuild))
      throw new InvalidDataException("manifest-version");
    return release.Version>current;
  }

  /// <summary>
  /// Hashes from the stream's current position to its end.
  /// </summary>
  internal static string Hash(Stream stream) {
    using (var sha=SHA256.Create())
      return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")
          .ToLowerInvariant();
  }

  internal static bool RequiresAuthenticode {
    get { return Values("publisher ").Length>0; }
  }
  internal static bool IsTrustedInstaller(string path) {
    var publishers=Values("publisher ");
    if (publishers.Length==0) return false;
    try {
      // An unsigned file throws CryptographicException and is rejected. Entries must be lowercase
      // because the comparison is ordinal.
      using (var certificate=X509Certificate.CreateFromSignedFile(path))
      using (var raw=new MemoryStream(certificate.GetRawCertData()))
        if (!publishers.Contains(Hash(raw), StringComparer.Ordinal))
          return false;
    } catch (CryptographicException) { return false; }
    var file=new TrustFile {Size=(uint)Marshal.SizeOf(typeof(TrustFile)),
        Path=path};
    var filePointer=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
    try {
      Marshal.StructureToPtr(file, filePointer, false);
      var data=new TrustData {Size=(uint)Marshal.SizeOf(typeof(TrustData)),
          UI=2, Revocation=1, Choice=1, File=filePointer,
          Flags=0x00002080};
      var action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
      // Only a zero status counts as trusted.
      return WinVerifyTrust(new IntPtr(-1), ref action, ref data)==0;
    } finally {
      // The unmanaged Path string must be freed before the block that holds its pointer.
      Marshal.DestroyStructure(filePointer, typeof(TrustFile));
      Marshal.FreeHGlobal(filePointer);
    }
  }
}
