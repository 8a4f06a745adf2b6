/*
 * Checks that the shared comparer orders Java version strings by number, part by part: 1.8.0_412
 * comes after 1.8.0_51, and 17.0.10 after 17.0.2.
 */
using Aurora.Core;

namespace Aurora.Tests;

public class JavaVersionComparerTests
{
    [Fact]
    public void OrdersNumericallyPartByPart()
    {
        var sorted = new[] { "21-ea", "1.8.0_412", "17.0.10", "17.0.2", "1.8.0_51" }
            .OrderBy(v => v, JavaVersionComparer.Instance).ToArray();
        Assert.Equal(new[] { "1.8.0_51", "1.8.0_412", "17.0.2", "17.0.10", "21-ea" }, sorted);
    }
}
