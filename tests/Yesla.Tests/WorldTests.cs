/*
 * Loads the world, runs five seconds, unloads and reloads it, checking both loads are logged and
 * no exception appears.
 */
using Xunit;

namespace Yesla.Tests;

public class WorldTests
{
    [Fact]
    public void TheWorldLoadsRunsUnloadsAndLoadsAgainWithoutAnException()
    {
        var log = TestHost.Run("load", "run 5", "unload", "load", "run 1");
        Assert.Contains("world unloaded", log);
        Assert.Equal(2, log.Split("world loaded").Length - 1);
        Assert.DoesNotContain("Exception", log);
    }
}
