/*
 * Checks that Normalise accepts only the exact-case names Edge and SMAA, so lowercase and null
 * become Off, and that IsActive is true only for those names.
 */
using Playthru;
using Xunit;

namespace Playthru.Tests;

public class AntiAliasingModesTests
{
    [Theory]
    [InlineData("Edge", "Edge", true)]
    [InlineData("SMAA", "SMAA", true)]
    [InlineData("smaa", "Off", false)]
    [InlineData(null, "Off", false)]
    public void ModeNamesAreNormalised(string? mode, string expected, bool active)
    {
        // The null-forgiving operator only quiets the compiler: the null case really is passed to
        // both methods.
        Assert.Equal(expected, AntiAliasingModes.Normalise(mode!));
        Assert.Equal(active, AntiAliasingModes.IsActive(mode!));
    }
}
