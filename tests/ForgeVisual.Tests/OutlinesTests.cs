/*
 * Test outlines through Outlines.Add claims on objects and AddEnemyOutline trackers that colour
 * enemies by their AI mode. Thing makes a root whose renderer sits on a child named with " mesh",
 * and that name is what DrawsOf matches. Enemy adds an EnemyAgent to such a thing, and Named
 * registers a tracker and keeps it for cleanup. Drawn replays the buffer's commands in order,
 * carrying the last colour set into each renderer draw. LaidOver counts the mask blits made so
 * far, so tests compare it before and after one frame. Dispose restores the focus, game state and
 * setting, clears draws, runs two frames, and fails on any new outline error other than a refusal.
 */
using System.Collections.Generic;
using System.Linq;
using CharacterDestruction;
using Enemies;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ForgeVisual.Tests;

// Outlines as a caller mod adds them; what is drawn is read from the outline command buffer on the
// game's camera and from the mask blits the HUD prefix records in Graphics.Draws. Each test's
// objects, claims and enemy outlines are taken away after it, passed or failed.
public class OutlinesTests : System.IDisposable
{
    /// <summary>
    /// This id starts every error message the refusal test looks for.
    /// </summary>
    const string Mod = "test.outlines";
    static readonly int ColorId = Shader.PropertyToID("_ForgeOutlineColor");
    static readonly int ParamsId = Shader.PropertyToID("_ForgeOutlineParams");
    static readonly int CutMtxId = Shader.PropertyToID("_EllipsoidMtx");
    static readonly int CutCountId = Shader.PropertyToID("_EllipsoidCount");
    static readonly int CutInvertsId = Shader.PropertyToID("_EllipsoidInverts");
    /// <summary>
    /// Colours as they appear in the buffer, with alpha 1.
    /// </summary>
    static readonly Vector4 Blue = new(0, 0, 1, 1), Green = new(0, 1, 0, 1), Red = new(1, 0, 0, 1);

    static Example.Game Game => Started.Game;
    readonly List<GameObject> _made = new();
    readonly List<EnemyOutline> _named = new();
    /// <summary>
    /// Captured when xUnit builds the instance for one test, so Dispose can put the focus back.
    /// </summary>
    readonly eFocusState _focus = FocusStateManager.CurrentState;
    /// <summary>
    /// The error count before the test, so Dispose checks only errors raised during it.
    /// </summary>
    readonly int _errors = Started.Errors().Length;

    public void Dispose()
    {
        FocusStateManager.CurrentState = _focus;
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
        if (!Plugin.Outlines.Value) Plugin.Outlines.Value = true;
        // Removing the trackers here frees their names for the next test.
        foreach (var outline in _named) outline?.Remove();
        OutlineDraw.Clear();
        foreach (var made in _made) Object.Destroy(made);
        // Two frames let the destroys and removals take effect before the error log is read.
        Run(2);
        // "utline" matches both "Outline" and "outline". Messages with "not added" or "refused"
        // come from refusals the tests cause on purpose.
        Assert.DoesNotContain(Started.Errors().Skip(_errors), e => e.Contains("utline") && !e.Contains("not added") && !e.Contains("refused"));
    }

    static void Run(int frames, float delta = 1f / 60f)
    {
        // Each frame defaults to 1/60 s. Tests pass 1 s frames to get past time-based rescans
        // quickly.
        for (int i = 0; i < frames; i++) Game.Frame(delta);
    }

    /// <summary>
    /// A negative distance puts the point behind the camera.
    /// </summary>
    static Vector3 Ahead(float metres) => Game.Camera.transform.position + Game.Camera.transform.forward * metres;

    GameObject Thing(string name, Vector3 at)
    {
        var root = new GameObject(name);
        _made.Add(root);
        root.transform.position = at;
        var mesh = new GameObject(name + " mesh");
        mesh.transform.SetParent(root.transform, false);
        mesh.AddComponent<MeshFilter>();
        // One material with the test shader gives the outline pass a renderer with something to
        // draw.
        mesh.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(new Shader("Test/Solid")) };
        return root;
    }

    EnemyAgent Enemy(string name, float ahead, AgentMode mode)
    {
        var agent = Thing(name, Ahead(ahead)).AddComponent<EnemyAgent>();
        agent.AI.Mode = mode;
        return agent;
    }

    /// <summary>
    /// Sleeping draws blue, awake green and hunting red unless a hunting colour is passed in. max
    /// caps how many enemies a tracker outlines.
    /// </summary>
    static EnemyOutlineStyle Style(int priority = 0, int max = 24, Vector4? hunting = null) => new()
    {
        Sleeping = new(0, 0, 1), Awake = new(0, 1, 0),
        Hunting = hunting is { } h ? new(h.x, h.y, h.z, h.w) : new(1, 0, 0),
        Priority = priority, MaxEnemies = max,
    };

    static CommandBuffer Buffer() =>
        Game.Camera.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single(b => b.name == "ForgeVisual outline");

    // Each renderer draw in the buffer: the renderer's object, the colour set before it and the pass.
    static List<(string Renderer, Vector4 Color, int Pass)> Drawn()
    {
        // Draws before any colour is set come out as the zero vector.
        var color = default(Vector4);
        var drawn = new List<(string, Vector4, int)>();
        foreach (var (name, args) in Buffer().Commands)
            if (name == "SetGlobalVector" && (int)args[0] == ColorId) color = (Vector4)args[1];
            else if (name == "DrawRenderer") drawn.Add((((Renderer)args[0]).gameObject.name, color, (int)args[3]));
        return drawn;
    }

    static (Vector4 Color, int Pass)[] DrawsOf(string name) =>
        Drawn().Where(d => d.Renderer == name + " mesh").Select(d => (d.Color, d.Pass)).ToArray();

    static int LaidOver() =>
        Graphics.Draws.Count(d => d.Kind == "Blit" && d.Pass == 1 && d.Source != null && d.Source.name == "ForgeVisual outline mask");

    EnemyOutline Named(string name, EnemyOutlineStyle style, bool active = true)
    {
        var outline = Outlines.AddEnemyOutline(Mod, name, style);
        _named.Add(outline);
        // Setting Active after adding is what turns the tracker on. Passing false leaves it added
        // but not drawing.
        outline.Active = active;
        return outline;
    }

    [Fact]
    public void ObjectAndEnemyOutlinesAreDrawnAndLaidOverTheFrame()
    {
        var box = Thing("ol-box", Ahead(4));
        Enemy("ol-hunter", 6, AgentMode.Agressive);
        var handle = Outlines.Add(Mod, box, new OutlineColor(0, 1, 1), xRay: true);
        var outline = Named("job", Style());   // AddEnemyOutline, then Active = true
        Run(3);
        // The count is taken after three frames, and the next frame is expected to add exactly one
        // blit.
        int laid = LaidOver();
        Run(1);

        Assert.Equal(laid + 1, LaidOver());
        // An x-ray claim is drawn once with pass 2. Other outlines draw twice, pass 3 then pass 0.
        Assert.Equal(new[] { (new Vector4(0, 1, 1, 1), 2) }, DrawsOf("ol-box"));
        Assert.Equal(new[] { (Red, 3), (Red, 0) }, DrawsOf("ol-hunter"));
        // The line is 1.6 px of a 1080 px screen: claims reach everywhere, the style to its range and fade.
        var width = 1.6f * Screen.height / 1080f;
        var parameters = Buffer().Commands.Where(c => c.Name == "SetGlobalVector" && (int)c.Args[0] == ParamsId).Select(c => (Vector4)c.Args[1]);
        // The first vector is for claims and the second for the enemy style, whose default range
        // and fade are 35 and 5.
        Assert.Equal(new[] { new Vector4(width, 1e6f, 0.001f, 0), new Vector4(width, 35, 5, 0) }, parameters);

        handle.Remove();
        outline.Remove();
        Run(1);
        laid = LaidOver();
        Run(1);
        // After Remove both handles read inactive, nothing is drawn and no blit is added.
        Assert.False(handle.Active);
        Assert.False(outline.Active);
        Assert.Empty(DrawsOf("ol-box"));
        Assert.Empty(DrawsOf("ol-hunter"));
        Assert.Equal(laid, LaidOver());
    }

    [Theory]
    [InlineData(AgentMode.Hibernate, 5f, "blue")]
    [InlineData(AgentMode.Patrolling, 5f, "green")]
    [InlineData(AgentMode.Agressive, 5f, "red")]
    [InlineData(AgentMode.Off, 5f, null)]          // AI off: not tracked
    [InlineData(AgentMode.Agressive, 36f, null)]   // past the 35 m range
    [InlineData(AgentMode.Agressive, -10f, null)]  // behind the camera
    [InlineData(AgentMode.Agressive, -2f, "red")]  // behind, but within 3 m
    public void EnemyIsOutlinedByAlertWhenInRangeAndInView(AgentMode mode, float ahead, string color)
    {
        Enemy("ol-alert", ahead, mode);
        Named("alert", Style());
        Run(3);
        var expected = color switch { "blue" => Blue, "green" => Green, "red" => Red, _ => default };
        // Hibernate maps to the sleeping colour, Patrolling to awake and Agressive to hunting. The
        // null rows expect no draws at all.
        Assert.Equal(color == null ? new (Vector4, int)[0] : new[] { (expected, 3), (expected, 0) }, DrawsOf("ol-alert"));
    }

    [Fact]
    public void NearestEnemiesUpToTheMaxAreDrawnAndFollowAlertCullingAndDestruction()
    {
        // More enemies than the tracker's first 64 slots, the nearest ones last.
        for (int i = 0; i < 70; i++) Enemy("ol-crowd", 20, AgentMode.Hibernate);
        // With max 1 the one drawn enemy is the sleeping one at 3.5 m, not the hunting one at 8 m.
        // Distance decides, not alert.
        var near = Enemy("ol-near", 3.5f, AgentMode.Hibernate);
        Enemy("ol-far", 8, AgentMode.Agressive);
        Named("nearest", Style(max: 1));
        Run(4);
        Assert.Equal(new[] { (Blue, 3), (Blue, 0) }, DrawsOf("ol-near"));
        Assert.Empty(DrawsOf("ol-far"));
        Assert.Empty(DrawsOf("ol-crowd"));

        near.AI.Mode = AgentMode.Agressive;   // woken: drawn again in its new colour
        Run(4);
        Assert.Equal(new[] { (Red, 3), (Red, 0) }, DrawsOf("ol-near"));

        near.MovingCuller.IsShown = false;    // culled by the game: not drawn
        Run(1);
        Assert.Empty(DrawsOf("ol-near"));
        near.MovingCuller.IsShown = true;
        Run(1);
        // Shown again, it is back to both passes.
        Assert.Equal(2, DrawsOf("ol-near").Length);

        Object.Destroy(near.gameObject);      // the next nearest takes its place
        Run(5);
        Assert.Empty(DrawsOf("ol-near"));
        // The enemy at 8 m now takes the single place.
        Assert.Equal(new[] { (Red, 3), (Red, 0) }, DrawsOf("ol-far"));
    }

    [Fact]
    public void LatestActiveEnemyOutlineDrawsAndAStyleChangeRedraws()
    {
        Enemy("ol-styled", 5, AgentMode.Agressive);
        var first = Named("first", Style(hunting: Green));
        var second = Named("second", Style());
        Run(2);
        // Both trackers are active, and the later one, second, colours the enemy. Index 1 is the
        // pass-0 draw.
        Assert.Equal(Red, DrawsOf("ol-styled")[1].Color);
        second.Active = false;
        Run(1);
        // With second inactive, first's green hunting colour is used.
        Assert.Equal(Green, DrawsOf("ol-styled")[1].Color);
        // Setting a new style redraws on the very next frame.
        first.Style = Style(hunting: Blue);
        Run(1);
        Assert.Equal(Blue, DrawsOf("ol-styled")[1].Color);
    }

    [Fact]
    public void HighestClaimDrawsAndALowerOneYieldsToTheEnemyOutline()
    {
        var box = Thing("ol-claimed", Ahead(4));
        Outlines.Add(Mod, box, new OutlineColor(1, 0, 0), priority: 1);
        var high = Outlines.Add(Mod, box, new OutlineColor(0, 1, 0), priority: 5);
        Run(1);
        // Of two claims on one object, priority 5 beats priority 1. Removing it lets the lower
        // claim draw again.
        Assert.Equal(new[] { (Green, 3), (Green, 0) }, DrawsOf("ol-claimed"));
        high.Remove();
        Run(1);
        Assert.Equal(new[] { (Red, 3), (Red, 0) }, DrawsOf("ol-claimed"));

        var enemy = Enemy("ol-contested", 5, AgentMode.Agressive);
        Named("contested", Style(priority: 2));
        Outlines.Add(Mod, enemy, new OutlineColor(0, 0, 1), priority: 1);
        Run(3);
        // The tracker's priority 2 beats the blue claim at 1, so the enemy is red.
        Assert.Equal(new[] { (Red, 3), (Red, 0) }, DrawsOf("ol-contested"));
        // This claim targets the GameObject rather than the agent but reaches the same renderer.
        // At equal priority 2 it wins over the tracker.
        Outlines.Add(Mod, enemy.gameObject, new OutlineColor(0, 1, 0), priority: 2);
        Run(1);
        Assert.Equal(new[] { (Green, 3), (Green, 0) }, DrawsOf("ol-contested"));
    }

    [Fact]
    public void TimedAndDestroyedClaimsEndAndAStaleHandleRemovesNothing()
    {
        // A claim that keeps the outlines showing, past its first seconds' rescans.
        Outlines.Add(Mod, Thing("ol-kept", Ahead(6)), new OutlineColor(0, 1, 0));
        // Seven 1 s frames.
        Run(7, 1f);
        var timed = Thing("ol-timed", Ahead(4));
        var handle = Outlines.Add(Mod, timed, new OutlineColor(1, 0, 0), seconds: 0.5f);
        // 0.3 s into a 0.5 s claim it is still active. At 0.6 s it has ended.
        Run(1, 0.3f);
        Assert.True(handle.Active);
        Assert.NotEmpty(DrawsOf("ol-timed"));
        Run(1, 0.3f);
        Assert.False(handle.Active);
        Assert.Empty(DrawsOf("ol-timed"));

        var doomed = Thing("ol-doomed", Ahead(4));
        var lost = Outlines.Add(Mod, doomed, new OutlineColor(1, 0, 0));
        Run(1);
        Object.Destroy(doomed);
        // Destroying the target ends its claim on the next frame.
        Run(1);
        Assert.False(lost.Active);
        Assert.Empty(DrawsOf("ol-doomed"));

        // Added after the other claims ended. The Remove calls that follow go through ended
        // handles and do not touch this claim.
        var newer = Outlines.Add(Mod, timed, new OutlineColor(0, 1, 0));
        handle.Remove();
        lost.Remove();
        Run(1);
        Assert.False(lost.Active);   // its slot now holds the newer claim
        Assert.True(newer.Active);
        Assert.NotEmpty(DrawsOf("ol-timed"));
    }

    [Theory]
    [InlineData(eFocusState.Map, true, true, false)]
    [InlineData(eFocusState.FPS, true, true, true)]
    [InlineData(eFocusState.Map, false, true, true)]   // outside the level no view hides them
    [InlineData(eFocusState.FPS, true, false, false)]  // the player's Outlines setting off
    public void FocusStatesAndTheSettingHideOutlines(eFocusState focus, bool inLevel, bool setting, bool shown)
    {
        var box = Thing("ol-hidden", Ahead(4));
        Outlines.Add(Mod, box, new OutlineColor(1, 0, 0));
        Run(1);
        FocusStateManager.CurrentState = focus;
        // The game state is changed only for the row that leaves the level. Dispose puts it back
        // either way.
        if (!inLevel) GameStateManager.CurrentStateName = eGameStateName.Lobby;
        Plugin.Outlines.Value = setting;
        Run(1);
        int laid = LaidOver();
        Run(1);
        Assert.Equal(shown, DrawsOf("ol-hidden").Length > 0);
        // The mask blit is made only on frames where outlines show.
        Assert.Equal(shown ? laid + 1 : laid, LaidOver());

        FocusStateManager.CurrentState = eFocusState.FPS;
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
        Plugin.Outlines.Value = true;
        // One frame in FPS focus, in the level with the setting on, shows the outline again.
        Run(1);
        Assert.NotEmpty(DrawsOf("ol-hidden"));
    }

    [Fact]
    public void TheMaskIsLaidOnlyOverTheHudItWasBuiltFor()
    {
        var box = Thing("ol-hud", Ahead(4));
        Outlines.Add(Mod, box, new OutlineColor(1, 0, 0));
        Run(1);
        var other = Thing("ol-other-hud", Ahead(-5)).AddComponent<UI_Apply>();
        int laid = LaidOver();
        // A HUD component other than the game's own renders without laying the mask. The game's
        // next frame adds one blit.
        other.OnRenderImage(new RenderTexture(64, 64, 0), null);
        Assert.Equal(laid, LaidOver());
        Run(1);
        Assert.Equal(laid + 1, LaidOver());
    }

    [Theory]
    [InlineData(false, false)]  // a claim, a plain limb
    [InlineData(true, true)]    // the enemy outline, a custom limb
    public void ALimbCutRedrawsTheEnemyWithItsCutsAfterTheSettle(bool custom, bool tracked)
    {
        var enemy = Enemy("ol-limbed", 5, AgentMode.Agressive);
        var body = enemy.GetComponentInChildren<MeshRenderer>();
        // Builds the destruction component, with the body as its only renderer, and a damage base
        // owned by the enemy. The arm limb is linked to that base.
        var destruction = enemy.gameObject.AddComponent<CD_CharacterDestruction>();
        destruction.m_propertyBlock = new MaterialPropertyBlock();
        destruction.m_renderers = new Renderer[] { body };
        var damage = enemy.gameObject.AddComponent<Dam_EnemyDamageBase>();
        damage.Owner = enemy;
        var arm = new GameObject("ol-limbed arm");
        arm.transform.SetParent(enemy.transform, false);
        arm.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(new Shader("Test/Solid")) };
        // The custom limb type is used only for the tracker row.
        var limb = custom ? arm.AddComponent<Dam_EnemyDamageLimb_Custom>() : arm.AddComponent<Dam_EnemyDamageLimb>();
        limb.m_base = damage;
        if (tracked) Named("limbs", Style());
        else Outlines.Add(Mod, enemy, new OutlineColor(1, 0, 0));
        Run(8, 1f);   // past the first seconds' rescans
        // Before the cut the arm is drawn with the rest of the enemy.
        Assert.Contains(Drawn(), d => d.Renderer == "ol-limbed arm");

        var cut = Matrix4x4.TRS(new Vector3(0, 1, 0), Quaternion.identity, Vector3.one);
        // The cut is written into the destruction's property block, where the outline reads it:
        // one box matrix and an invert flag.
        destruction.m_propertyBlock.SetFloat(CutCountId, 1);
        destruction.m_propertyBlock.SetMatrixArray(CutMtxId, new[] { cut });
        destruction.m_propertyBlock.SetVector(CutInvertsId, new Vector4(1, 0, 0, 0));
        limb.DestroyLimb();
        // For one frame fewer than LimbSettleFrames no cut data is in the buffer. It shows up on
        // the settle frame.
        Run(OutlineRules.LimbSettleFrames - 1);
        Assert.DoesNotContain(Buffer().Commands, c => c.Name == "SetGlobalMatrixArray");
        Run(1);

        var commands = Buffer().Commands;
        var matrices = (Matrix4x4[])commands.Single(c => c.Name == "SetGlobalMatrixArray").Args[1];
        // The matrix array is padded to four with default matrices.
        Assert.Equal(new[] { cut, default, default, default }, matrices);
        Assert.Contains(commands, c => c.Name == "SetGlobalVector" && (int)c.Args[0] == CutInvertsId && (Vector4)c.Args[1] == new Vector4(1, 0, 0, 0));
        int drawAt = commands.FindIndex(c => c.Name == "DrawRenderer" && ReferenceEquals(c.Args[0], body));
        // The last float set before the body's draw is 1, the cut count.
        Assert.Equal(1f, (float)commands.Take(drawAt).Last(c => c.Name == "SetGlobalFloat").Args[1]);
        // The destroyed arm is no longer drawn.
        Assert.DoesNotContain(Drawn(), d => d.Renderer == "ol-limbed arm");
    }

    // A cut box removes every point inside it, out to its faces and corners; an inverted one every point outside.
    [Fact]
    public void ACutBoxRemovesThePointsInsideItOrOutsideItWhenInverted()
    {
        float[] box = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
        // The arguments are the matrices, the invert flags, the count and a point x, y, z. The
        // identity matrix gives a box reaching 1 along each axis.
        Assert.True(OutlineCuts.Removes(box, [0f], 1, 0.8f, 0f, 0f));
        // (0.6, 0.6, 0.6) is about 1.04 from the centre but inside the box's corner, so it is
        // removed.
        Assert.True(OutlineCuts.Removes(box, [0f], 1, 0.6f, 0.6f, 0.6f));
        Assert.False(OutlineCuts.Removes(box, [0f], 1, 1.5f, 0f, 0f));
        // Inverted, a point inside is kept, while (0, 1.5, 0) outside is removed.
        Assert.False(OutlineCuts.Removes(box, [1f], 1, 0.8f, 0f, 0f));
        Assert.True(OutlineCuts.Removes(box, [1f], 1, 0f, 1.5f, 0f));
    }

    [Fact]
    public void LevelEndTakesEveryClaimOff()
    {
        var box = Thing("ol-level", Ahead(4));
        var handle = Outlines.Add(Mod, box, new OutlineColor(1, 0, 0));
        Run(1);
        Game.EndLevel();
        // The claim is already inactive after re-entering the level, before any frame runs.
        GameStateManager.ChangeState(eGameStateName.InLevel);
        Assert.False(handle.Active);
        Run(1);
        Assert.Empty(DrawsOf("ol-level"));
    }

    [Fact]
    public void RefusedOutlinesAreNotAddedAndSayWhy()
    {
        var gone = Thing("ol-gone", Ahead(4));
        var goneEnemy = Enemy("ol-gone-enemy", 4, AgentMode.Agressive);
        Object.Destroy(gone);
        Object.Destroy(goneEnemy.gameObject);
        var box = Thing("ol-refused", Ahead(4));
        Assert.Null(Outlines.Add(Mod, gone, new OutlineColor(1, 0, 0)));
        Assert.Null(Outlines.Add(Mod, goneEnemy, new OutlineColor(1, 0, 0)));
        // Alpha 1.5 is refused. So are negative and NaN seconds, which are checked only by their
        // null result.
        Assert.Null(Outlines.Add(Mod, box, new OutlineColor(1, 0, 0, 1.5f)));
        Assert.Null(Outlines.Add(Mod, box, new OutlineColor(1, 0, 0), seconds: -1));
        Assert.Null(Outlines.Add(Mod, box, new OutlineColor(1, 0, 0), seconds: float.NaN));
        var errors = Started.Errors();
        Assert.Contains(errors, e => e.Contains(Mod + ": outline not added: the target object is missing."));
        Assert.Contains(errors, e => e.Contains(Mod + ": outline not added: the enemy is missing."));
        Assert.Contains(errors, e => e.Contains(Mod + ": outline not added to ol-refused: the colour must be finite, not negative, with alpha 0..1."));

        Assert.Null(Outlines.AddEnemyOutline(Mod, " "));
        Assert.Null(Outlines.AddEnemyOutline(Mod, "far", new EnemyOutlineStyle { Range = 600 }));
        // Named with a null style and inactive. The next line shows the name is now taken.
        var taken = Named("taken", null, false);
        Assert.Null(Outlines.AddEnemyOutline(Mod, "taken"));
        Assert.NotNull(Named("Taken", null, false));   // ids are compared with case
        var style = taken.Style;
        // Width 0 is refused and leaves the old style in place. A null style throws instead of
        // being refused.
        taken.Style = new EnemyOutlineStyle { Width = 0 };
        Assert.Same(style, taken.Style);
        Assert.Throws<System.ArgumentNullException>(() => taken.Style = null);
        errors = Started.Errors();
        Assert.Contains(errors, e => e.Contains("Enemy outline '" + Mod + "/ ' not added: give your plugin ID and a name."));
        Assert.Contains(errors, e => e.Contains(Mod + "/far: enemy outline not added: Range must be above 0 and at most 500 metres."));
        Assert.Contains(errors, e => e.Contains(Mod + "/taken: enemy outline not added: the name is already taken."));
        Assert.Contains(errors, e => e.Contains(Mod + "/taken: enemy outline style refused: Width must be above 0 and at most 16 pixels."));
        taken.Remove();
        // Remove frees the name for a new tracker.
        Assert.NotNull(Named("taken", null, false));
    }
}
