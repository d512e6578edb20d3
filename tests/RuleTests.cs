/*
 * Unit checks for the release-trust, branding-path and installation-lock helpers, which the tests
 * call directly. ReleaseTrustTests signs manifests in-process with one static RSA key. Every
 * VerifyManifest call here gets that key's public XML through a lookup that knows only the id
 * "test", so any other id resolves to null. BrandPathsTests reads referral codes from installer
 * names and from files, and migrates data between two sandbox folders. InstallationLockTests
 * compares lock names for different spellings of one folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class ReleaseTrustTests
{
    /// <summary>
    /// A 2048-bit key made once and shared by every test in the class; the lookups hand out only
    /// its public part.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);

    /// <summary>
    /// Builds a manifest line of space-separated fields: a fixed tag, version, a 16-character
    /// build, a 64-character hash, size, platform and key id, then a Base64 RSA signature and a
    /// newline. Each optional argument lets one test spoil one field while the signature still
    /// matches it.
    /// </summary>
    static string Manifest(string version = "1.2.3", string size = "1000", string platform = "windows-x64", string keyId = "test")
    {
        var fields = "EM-STUDIO-2 " + version + " 0123456789abcdef " + new string('a', 64) + " " + size + " " + platform + " " + keyId;
        // The signature covers the ASCII bytes of the fields alone, without the trailing space,
        // the signature or the newline, so any edit to the returned string after this point
        // invalidates it.
        return fields + " " + Convert.ToBase64String(Key.SignData(Encoding.ASCII.GetBytes(fields), CryptoConfig.MapNameToOID("SHA256"))) + "\n";
    }

    /// <summary>
    /// Returns the message of the InvalidDataException that VerifyManifest must throw; the test
    /// fails if the call returns normally or throws another exception type.
    /// </summary>
    static string Failure(string manifest) =>
        Assert.Throws<InvalidDataException>(() => ReleaseTrust.VerifyManifest(manifest, id => id == "test" ? Key.ToXmlString(false) : null)).Message;

    [Fact]
    public void SignedManifestGivesTheRelease()
    {
        var release = ReleaseTrust.VerifyManifest(Manifest(), id => id == "test" ? Key.ToXmlString(false) : null);
        Assert.Equal(new Version(1, 2, 3), release.Version);
        Assert.Equal("0123456789abcdef", release.Build);
        Assert.Equal(new string('a', 64), release.Hash);
        Assert.Equal(1000, release.Size);
    }

    [Fact]
    public void MalformedManifestsAreRefused()
    {
        // The extra field is inserted after signing, so it also breaks the signature, yet the word
        // expected is manifest-format; the next three cases are validly signed and still refused
        // as manifest-format.
        Assert.Equal("manifest-format", Failure(Manifest().Replace("EM-STUDIO-2 ", "EM-STUDIO-2 x ")));
        Assert.Equal("manifest-format", Failure(Manifest(version: "1.02.3")));
        Assert.Equal("manifest-format", Failure(Manifest(size: "0")));
        Assert.Equal("manifest-format", Failure(Manifest(platform: "linux-x64")));
        // An unknown key id makes the lookup return null, which is expected to surface as
        // manifest-key.
        Assert.Equal("manifest-key", Failure(Manifest(keyId: "other")));
        // Changing the size from 1000 to 1001 after signing keeps the format valid, so only the
        // signature check can refuse it.
        Assert.Equal("manifest-signature", Failure(Manifest().Replace(" 1000 ", " 1001 ")));
    }

    [Fact]
    public void IsNewerRefusesDowngradesAndRebuilds()
    {
        // The release is 1.1.0 with build 0123456789abcdef, compared against the version and build
        // passed next. Running 1.2.0 is a downgrade, 1.1.0 with another build a rebuild, and 1.0.0
        // with the release's own build a mismatch; all three throw. The identical pair gives
        // false, and a lower version with a different build gives true.
        var release = new LauncherRelease { Version = new Version(1, 1, 0), Build = "0123456789abcdef" };
        Assert.Throws<InvalidDataException>(() => ReleaseTrust.IsNewer(release, new Version(1, 2, 0), "1111111111111111"));
        Assert.Throws<InvalidDataException>(() => ReleaseTrust.IsNewer(release, new Version(1, 1, 0), "1111111111111111"));
        Assert.Throws<InvalidDataException>(() => ReleaseTrust.IsNewer(release, new Version(1, 0, 0), "0123456789abcdef"));
        Assert.False(ReleaseTrust.IsNewer(release, new Version(1, 1, 0), "0123456789abcdef"));
        Assert.True(ReleaseTrust.IsNewer(release, new Version(1, 0, 0), "1111111111111111"));
    }
}

public class BrandPathsTests
{
    [Fact]
    public void ReferralFromInstallerName()
    {
        // In these cases the prefix matches in any case, a copy suffix such as " (2)" is allowed
        // and the code comes back uppercased. The two-character "ab", a name without a code and a
        // foreign prefix all give an empty string.
        Assert.Equal("AB1", BrandPaths.ReferralFromInstaller("/x/Braderex-Studio-Setup--ref-ab1 (2).exe"));
        Assert.Equal("ABC_12", BrandPaths.ReferralFromInstaller("BRADEREX-STUDIO-SETUP--REF-abc_12.EXE"));
        Assert.Equal("", BrandPaths.ReferralFromInstaller("Braderex-Studio-Setup--ref-ab.exe"));
        Assert.Equal("", BrandPaths.ReferralFromInstaller("Braderex-Studio-Setup.exe"));
        Assert.Equal("", BrandPaths.ReferralFromInstaller("Other-Setup--ref-abc12.exe"));
    }

    [Fact]
    public void ReadReferralTakesOnlyShortUppercaseCodes()
    {
        using (var sandbox = new Sandbox())
        {
            // The referral file sits directly in the directory passed to ReadReferral. Uppercase
            // with a trailing newline is accepted, while lowercase and the code padded to 35
            // characters both give an empty string.
            var file = sandbox.Path(BrandPaths.ReferralFile);
            File.WriteAllText(file, "ABC12\n");
            Assert.Equal("ABC12", BrandPaths.ReadReferral(sandbox.Directory));
            File.WriteAllText(file, "abc12");
            Assert.Equal("", BrandPaths.ReadReferral(sandbox.Directory));
            File.WriteAllText(file, "ABC12" + new string(' ', 30));
            Assert.Equal("", BrandPaths.ReadReferral(sandbox.Directory));
        }
    }

    [Fact]
    public void TargetSwapsOnlyTheOldestNames()
    {
        // HassleWorkshop and "hassle workshop" both map to an EM Studio sibling in the same
        // parent, while a Braderex Studio path comes back unchanged.
        Assert.Equal("/data/EM Studio", BrandPaths.Target("/data/HassleWorkshop"));
        Assert.Equal("/data/EM Studio", BrandPaths.Target("/data/hassle workshop"));
        Assert.Equal("/data/Braderex Studio", BrandPaths.Target("/data/Braderex Studio"));
    }

    [Fact]
    public void MigrateDataMovesWithoutOverwriting()
    {
        using (var sandbox = new Sandbox())
        {
            var from = sandbox.Path("old");
            var to = sandbox.Path("new");
            Directory.CreateDirectory(Path.Combine(from, "music-library"));
            Directory.CreateDirectory(to);
            File.WriteAllText(Path.Combine(from, "palette.txt"), "mint");
            File.WriteAllText(Path.Combine(from, "launch-profiles.json"), "old");
            File.WriteAllText(Path.Combine(to, "launch-profiles.json"), "new");
            File.WriteAllText(Path.Combine(from, "workshop-device.pem"), "workshop");
            // After this call palette.txt and music-library exist in the target.
            // launch-profiles.json already existed there, so the target keeps "new" and the source
            // copy is left in place. workshop-device.pem arrives renamed to device.pem.
            BrandPaths.MigrateData(from, to, false);
            Assert.Equal("mint", File.ReadAllText(Path.Combine(to, "palette.txt")));
            Assert.True(Directory.Exists(Path.Combine(to, "music-library")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(to, "launch-profiles.json")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(from, "launch-profiles.json")));
            Assert.Equal("workshop", File.ReadAllText(Path.Combine(to, "device.pem")));

            // A device.pem already there keeps the workshop key where it was.
            File.WriteAllText(Path.Combine(from, "workshop-device.pem"), "second");
            BrandPaths.MigrateData(from, to, false);
            Assert.Equal("workshop", File.ReadAllText(Path.Combine(to, "device.pem")));
            Assert.True(File.Exists(Path.Combine(from, "workshop-device.pem")));
        }
    }
}

public class InstallationLockTests
{
    [Fact]
    public void NameFollowsTheFolderNotItsSpelling()
    {
        // The name ignores letter case and a trailing slash in the folder, but it changes with a
        // different folder or a different second argument.
        var name = InstallationLock.Name("/data/Braderex Studio", "Setup");
        Assert.Equal(name, InstallationLock.Name("/DATA/braderex studio/", "Setup"));
        Assert.NotEqual(name, InstallationLock.Name("/data/Other", "Setup"));
        Assert.NotEqual(name, InstallationLock.Name("/data/Braderex Studio", "Launcher"));
    }
}
