using MELLEBEX.Services;
using Xunit;

namespace MELLEBEX.Tests;

public class ConfigTests
{
    [Fact]
    public void VersionsCompareBySegmentIgnoringLeadingV()
    {
        Assert.True(AppVersion.Compare("V1.2", "1.10") < 0);
        Assert.Equal(0, AppVersion.Compare("V1.2", "1.2.0.0"));
        Assert.True(AppVersion.Compare("2.0", "1.9.9") > 0);
    }
}
