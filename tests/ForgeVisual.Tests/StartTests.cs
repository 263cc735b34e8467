using System.Linq;
using Xunit;

namespace ForgeVisual.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsAndFramesRunWithoutFailures()
    {
        var game = Started.Game;
        Assert.Contains(game.Plugins, plugin => plugin is Plugin);
        for (int i = 0; i < 30; i++) game.Frame();
        Assert.True(Scene.HasEye);
        Assert.DoesNotContain(Started.Errors(), line => line.Contains("failed"));
    }
}
