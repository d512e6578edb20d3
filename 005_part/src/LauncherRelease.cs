/*
 * One release named by a verified manifest: its version, build id, and the SHA-256 and size of its
 * installer. ReleaseTrust.VerifyManifest fills it, and the launcher downloads and stages from it.
 */
using System;

sealed class LauncherRelease
{
    internal Version Version;
    internal string Build;
    internal string Hash;
    internal long Size;
}
