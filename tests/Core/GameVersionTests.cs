using Jaldeno.Core;
using Xunit;

namespace Jaldeno.Tests.Core;

public class GameVersionTests
{
    [Theory]
    [InlineData("1.3.3", "1.3.3", true)]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.3.2", "1.3.3", false)]
    [InlineData("2", "1.9.9", true)]
    [InlineData("1.x.0", "1.0.0", true)]
    [InlineData("", "1.0.0", false)]
    public void IsCompatible_compares_each_part_numerically(string client, string min, bool expected)
    {
        Assert.Equal(expected, GameVersion.IsCompatible(client, min));
    }
}
