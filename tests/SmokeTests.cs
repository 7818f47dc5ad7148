using Example;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void F8OpensTheMenuWindow()
    {
        using var world = World.Start();
        world.Run("key F8");
        Assert.Contains("by Bravinex", world.Run("screen"));
    }
}
