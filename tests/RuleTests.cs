using System;
using Xunit;

public class ReleaseTrustTests
{
    [Fact]
    public void SameVersionAndBuildIsNotNewer()
    {
        var release = new LauncherRelease { Version = new Version(1, 0, 0), Build = "0123456789abcdef" };
        Assert.False(ReleaseTrust.IsNewer(release, new Version(1, 0, 0), "0123456789abcdef"));
    }
}
