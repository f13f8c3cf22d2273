/*
 * Checks that two PageState values are equal only when both index and rotation match.
 */
using Xunit;

namespace Bpdf.Tests;

public class PageStateTests
{
    [Fact]
    public void EntriesCompareEqualByIndexAndRotation()
    {
        Assert.Equal(new PageState(2, 90), new PageState(2, 90));
        Assert.NotEqual(new PageState(2, 90), new PageState(2, 180));
    }
}
