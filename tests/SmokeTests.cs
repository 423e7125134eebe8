using Haruspis.Services;

namespace Haruspis.Tests;

public class AppPathsTests
{
    [Fact]
    public void DataRootLiesBelowTheTestDataHome()
    {
        Assert.StartsWith(TestEnvironment.DataHome, AppPaths.DataRoot);
    }
}
