/*
 * Checks that the culling settings read from the plugin's config file are clamped into range and
 * follow the file when it is rewritten and reloaded.
 */
using System.IO;
using Xunit;

namespace ForgeVisual.Tests;

public class SettingsTests
{
    [Fact]
    public void CullingDistanceComesFromTheFileClampedAndFollowsLiveEdits()
    {
        _ = Started.Game;
        // The file said 5 before the start: clamped to 10.
        Assert.Equal(10f, FxCulling.Distance);
        var file = ForgeCore.Settings.File(Plugin.Id);
        File.WriteAllText(file.ConfigFilePath, "[Culling]\nDistance = NaN\nEnabled = false\n");
        file.Reload();
        // A NaN distance is not taken; it reads as 70.
        Assert.Equal(70f, FxCulling.Distance);
        Assert.False(FxCulling.Enabled);
        File.WriteAllText(file.ConfigFilePath, "[Culling]\nDistance = 2000\nEnabled = true\n");
        file.Reload();
        // 2000 is held to the upper bound, 1000.
        Assert.Equal(1000f, FxCulling.Distance);
        Assert.True(FxCulling.Enabled);
    }
}
