/*
 * Smoke tests on the shared started game. They check that the plug-in loads, that thirty frames
 * run with an eye in the scene and no "failed" error lines, and that ending a level kills shown
 * effects.
 */
using UnityEngine;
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

    [Fact]
    public void LevelEndClearsWhatWasShown()
    {
        var game = Started.Game;
        var sprite = SpritePool.Emit(SpriteSpawn.Of(SpriteSheet.SoftDot, SpriteFace.Camera, Vector3.one, 5f, 0.2f, 0.2f, Color.white, Color.white));
        var beam = Beams.Create(Color.white, null);
        beam.Show(Vector3.zero, Vector3.one);
        game.EndLevel();
        Assert.False(sprite.Alive || beam.Alive);
        // Returns to the in-level state and runs a frame so later tests on the same shared game
        // find a running level.
        GameStateManager.ChangeState(eGameStateName.InLevel);
        game.Frame();
    }
}
