/*
 * These tests cover world text and the sign boards, backdrops and image boards around it, plus
 * visual copies of projectile prefabs and the text form of trail styles. Each test reads
 * Started.Game first. It then builds objects, checks their transforms, materials or component
 * lists, and destroys what it made. The projectile tests put their own table into the global
 * ProjectileManager.Current. They restore the previous manager in a finally block so that a failed
 * assertion cannot leave the swap in place.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ForgeVisual.Tests;

// A gameplay script on a projectile prefab, which a visual copy must not carry.
public class ProjectileHoming : MonoBehaviour
{
}

// World text, sign board, world backdrop, image board; projectile looks; look text.
public class ImportedLooksTests
{
    /// <summary>
    /// Two distinct opaque colours, so that tinting one backdrop can be told apart from leaving the
    /// other alone.
    /// </summary>
    static readonly Color Red = new(1f, 0f, 0f, 1f), Blue = new(0f, 0f, 1f, 1f);
    /// <summary>
    /// Property IDs read back from a text's font material. A depth-tested text reads 4 on both, and
    /// a plain one reads 0 on _ZTestMode.
    /// </summary>
    static readonly int ZTest = Shader.PropertyToID("_ZTestMode"), GuiZTest = Shader.PropertyToID("unity_GUIZTestMode");

    [Fact]
    public void SignBoardShowsTextOverAPanelSizedToIt()
    {
        // The value is discarded; only the act of reading Started.Game matters, as in every test
        // here.
        _ = Started.Game;
        var face = new GameObject("SignFace").transform;
        var sign = SignBoard.TryCreate(face, "Panel", 1f, 0.5f, 0.05f, Red);
        // Each panel scale is the text size plus 0.1 per axis, twice the 0.05 argument: 0 gives
        // 0.1, 0.75 x 0.6 gives 0.85 x 0.7, and 0.3 x 0.3 gives 0.4 x 0.4.
        Assert.Equal(new Vector3(0.1f, 0.1f, 1f), sign.Backdrop.Root.transform.localScale);

        // The stand-in font: line 0.3, advance 0.15 at size 3, so "hello world" wraps at 1 into 0.75 x 0.6.
        var text = sign.ShowText("Label", WorldTextStyle.Default, "hello world");
        Assert.True(text.Shown);
        Assert.Same(face, text.Root.transform.parent);
        // The text sits at z -0.02 and the backdrop at z +0.01, so the two stay on opposite sides
        // of the face.
        Assert.Equal(new Vector3(0f, 0f, -0.02f), text.Root.transform.localPosition);
        Assert.Equal((TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f)), (text.Text.alignment, text.Text.rectTransform.pivot));
        // The rect keeps the 1 x 0.5 passed to TryCreate, while only the backdrop follows the
        // measured text.
        Assert.Equal(new Vector2(1f, 0.5f), text.Text.rectTransform.sizeDelta);
        Assert.Equal("hello world", text.Text.text);
        AssertNear(new Vector3(0.85f, 0.7f, 1f), sign.Backdrop.Root.transform.localScale);
        Assert.Equal(new Vector3(0f, 0f, 0.01f), sign.Backdrop.Root.transform.localPosition);
        Assert.Equal(Red, sign.Backdrop.Color);

        // Showing under the same name returns the existing WorldText with new content. "hi" is two
        // glyphs at 0.15 on one 0.3 line, so 0.3 x 0.3.
        Assert.Same(text, sign.ShowText("Label", WorldTextStyle.Default, "hi"));
        AssertNear(new Vector3(0.4f, 0.4f, 1f), sign.Backdrop.Root.transform.localScale);
        // DestroyText takes away only the text; the backdrop lives until Destroy.
        sign.DestroyText();
        Assert.False(text.Alive);
        Assert.True(sign.Backdrop.Root != null);
        sign.Destroy();
        // Unity's overloaded == reports a destroyed object as null.
        Assert.True(sign.Backdrop.Root == null);
        // A null colour means no backdrop is made at all.
        Assert.Null(SignBoard.TryCreate(face, "Panel", 1f, 0.5f, 0.05f, null).Backdrop);
        UnityEngine.Object.Destroy(face.gameObject);
    }

    /// <summary>
    /// Compares by the length of the difference, because the panel size is a sum of floats that
    /// need not match exactly.
    /// </summary>
    static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-5f, expected + " != " + actual);

    [Fact]
    public void WorldTextStartsHiddenSizesItsBoxAndTestsDepthOnlyWhenAsked()
    {
        _ = Started.Game;
        var text = WorldText.Create(null, "Tag", WorldTextStyle.Default with { SceneDepth = true, FontSize = 6f });
        // A new text starts inactive, without rich text and with a bottom-centre pivot, unlike the
        // centred pivot a sign board gives it.
        Assert.False(text.Root.activeSelf);
        Assert.False(text.Shown);
        Assert.False(text.Text.richText);
        Assert.Equal(new Vector2(0.5f, 0f), text.Text.rectTransform.pivot);
        var depth = text.Text.fontMaterial;
        Assert.Equal((4f, 4f), (depth.GetFloat(ZTest), depth.GetFloat(GuiZTest)));
        // A text created without a style gets no depth test.
        var plain = WorldText.Create(null, "Plain");
        Assert.Equal(0f, plain.Text.fontMaterial.GetFloat(ZTest));
        plain.Destroy();

        // At size 6 a line is 0.6 high and "ab cd" is 0.3 + 0.3 + 0.6 = 1.5 wide.
        Assert.Equal(new Vector2(1.5f, 0.6f), text.SetContent("ab cd", 4f));
        // The returned value is the measured size, but the rect takes the given width 4 and only
        // the measured height.
        Assert.Equal(new Vector2(4f, 0.6f), text.Text.rectTransform.sizeDelta);
        text.SetLocalPosition(new Vector3(0f, 2f, 0f));
        Assert.Equal(new Vector3(0f, 2f, 0f), text.Root.transform.localPosition);
        text.SetShown(true);
        Assert.True(text.Shown);

        text.Destroy();
        Assert.False(text.Alive);
        // Destroying the text also destroys its font material instance.
        Assert.True(depth == null);
        // On a dead text SetShown does nothing, so Shown stays false.
        text.SetShown(true);
        Assert.False(text.Shown);
    }

    [Fact]
    public void BackdropTintsOnlyItselfAndImageBoardShowsItsTexture()
    {
        _ = Started.Game;
        var a = WorldBackdrop.TryCreate(null, "A", Red);
        var b = WorldBackdrop.TryCreate(null, "B", Red);
        // Only a changes colour, so each backdrop owns its own material.
        a.SetColor(Blue);
        Assert.Equal((Blue, Red), (a.Color, b.Color));
        Assert.Equal(ShadowCastingMode.Off, a.Root.GetComponent<MeshRenderer>().shadowCastingMode);
        // Place maps the size to x and y scale with z left at 1, and the offset and depth to the
        // local position.
        a.Place(new Vector2(2f, 3f), new Vector2(1f, -1f), 0.5f);
        Assert.Equal((new Vector3(2f, 3f, 1f), new Vector3(1f, -1f, 0.5f)), (a.Root.transform.localScale, a.Root.transform.localPosition));
        var material = a.Root.GetComponent<MeshRenderer>().sharedMaterial;
        a.Destroy();
        b.Destroy();
        // Destroy takes the backdrop's material with it.
        Assert.True(a.Root == null && material == null);

        var anchor = new GameObject("BoardAnchor").transform;
        anchor.position = new Vector3(0f, 3f, 0f);
        var texture = new Texture2D(4, 4);
        var board = ImageBoard.TryCreate(anchor, "Board", 5, texture, 2f, 1f);
        // The board lands on layer 5 at the anchor's world position, scaled to the 2 x 1 size.
        Assert.Equal((5, new Vector3(0f, 3f, 0f), new Vector3(2f, 1f, 1f)), (board.Root.layer, board.Root.transform.position, board.Root.transform.localScale));
        var renderer = board.Root.GetComponent<MeshRenderer>();
        Assert.Same(texture, renderer.sharedMaterial.mainTexture);
        // A white material colour leaves the texture's colours unchanged.
        Assert.Equal(Color.white, renderer.sharedMaterial.color);
        Assert.Equal(4, board.Root.GetComponent<MeshFilter>().sharedMesh.vertexCount);
        material = renderer.sharedMaterial;
        board.Destroy();
        // The board's material is destroyed, but the texture it was given survives, so the caller
        // still owns it.
        Assert.True(board.Root == null && material == null && texture != null);
        UnityEngine.Object.Destroy(anchor.gameObject);
    }

    // The game's projectile table: a targeting prefab (speed 20) with a mesh, a gameplay script and a
    // trail child that carries its own gameplay script.
    static GameObject Prefab(float speed = 20f, bool targeting = true)
    {
        var prefab = new GameObject("TargetingSmall");
        // Leaving out ProjectileTargeting gives a prefab with no native speed to read.
        if (targeting) prefab.AddComponent<ProjectileTargeting>().Speed = speed;
        prefab.AddComponent<MeshFilter>();
        prefab.AddComponent<MeshRenderer>();
        var trail = new GameObject("Trail");
        trail.transform.SetParent(prefab.transform, false);
        trail.transform.localPosition = new Vector3(0f, 0f, -1f);
        trail.AddComponent<TrailRenderer>();
        // A gameplay script on the child, so stripping must reach below the root.
        trail.AddComponent<ProjectileHoming>();
        return prefab;
    }

    [Fact]
    public void ProjectileLookIsAPureVisualCopyPlacedDetached()
    {
        _ = Started.Game;
        var table = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
        var prefab = Prefab();
        // The null second slot shows that an empty entry elsewhere does not stop TargetingSmall.
        table.m_projectilePrefabs = new[] { prefab, null };
        var before = ProjectileManager.Current;
        ProjectileManager.Current = table;
        try
        {
            // A 90° turn about y moves the trail's local (0,0,-1) to a world offset of (-1,0,0),
            // so (1,2,3) puts it at (0,2,3).
            var rotation = Quaternion.Euler(0f, 90f, 0f);
            var look = ProjectileLooks.Copy(ProjectileType.TargetingSmall, new Vector3(1f, 2f, 3f), rotation, true, out var speed, out var reason);
            // The speed 20 comes from the prefab's ProjectileTargeting, and success leaves the
            // reason empty.
            Assert.Equal((20f, ""), (speed, reason));
            Assert.Equal("ForgeProjectile.Visual", look.name);
            Assert.Null(look.transform.parent);
            Assert.True(look.activeInHierarchy);
            Assert.Equal(new Vector3(1f, 2f, 3f), look.transform.position);
            AssertNear(new Vector3(0f, 2f, 3f), look.transform.Find("Trail").position);
            // Only transforms and renderers remain on the copy; both gameplay scripts were
            // dropped.
            Assert.Equal(new[] { "Transform", "MeshFilter", "MeshRenderer", "Transform", "TrailRenderer" },
                look.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name));
            // The prefab keeps its scripts; no staging root is left.
            Assert.NotNull(prefab.GetComponent<ProjectileTargeting>());
            Assert.NotNull(prefab.GetComponentInChildren<ProjectileHoming>());
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name == "ForgeProjectile.Staging");
            UnityEngine.Object.Destroy(look);

            // Without needsSpeed the speed is not read and comes back NaN.
            Assert.True(float.IsNaN(Copy(ProjectileType.TargetingSmall, false, out reason).Speed));
        }
        finally
        {
            ProjectileManager.Current = before;
            UnityEngine.Object.Destroy(table.gameObject);
            UnityEngine.Object.Destroy(prefab);
        }
    }

    static (GameObject Look, float Speed) Copy(ProjectileType type, bool needsSpeed, out string reason)
    {
        var look = ProjectileLooks.Copy(type, Vector3.zero, Quaternion.identity, needsSpeed, out var speed, out reason);
        return (look, speed);
    }

    /// <summary>
    /// Each case breaks one link on the way from manager to table to slot to speed, and expects the
    /// reason for that link.
    /// </summary>
    [Theory]
    [InlineData("no-manager", "manager-unavailable")]
    [InlineData("no-table", "prefab-table-unavailable")]
    [InlineData("short-table", "prefab-index-out-of-range")]
    [InlineData("empty-slot", "prefab-missing")]
    [InlineData("no-targeting", "native-speed-unavailable")]
    [InlineData("infinite-speed", "native-speed-unavailable")]
    public void ProjectileLookIsRefusedWithItsReason(string kind, string expected)
    {
        _ = Started.Game;
        var table = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
        var prefab = Prefab(kind == "infinite-speed" ? float.PositiveInfinity : 20f, kind != "no-targeting");
        table.m_projectilePrefabs = kind switch
        {
            "no-table" => null,
            "short-table" => new[] { prefab },
            "empty-slot" => new GameObject[] { prefab, null, null },
            _ => new[] { prefab, prefab, prefab },
        };
        var before = ProjectileManager.Current;
        ProjectileManager.Current = kind == "no-manager" ? null : table;
        try
        {
            // A refusal returns no object, NaN or infinite speed, and leaves no ForgeProjectile.*
            // object behind.
            var (look, speed) = Copy(ProjectileType.TargetingLarge, true, out var reason);
            Assert.Null(look);
            Assert.Equal(expected, reason);
            Assert.True(float.IsNaN(speed) || float.IsInfinity(speed));
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("ForgeProjectile."));
        }
        finally
        {
            ProjectileManager.Current = before;
            UnityEngine.Object.Destroy(table.gameObject);
            UnityEngine.Object.Destroy(prefab);
        }
    }

    [Fact]
    public void LookTextRoundTripsATrailStyle()
    {
        _ = Started.Game;
        var style = new TrailStyle
        {
            RibbonPoints = 7,
            RibbonWidth = 0.1f,
            RibbonBlend = FxBlend.Additive,
            RibbonHead = new Color(0.1f, 0.2f, 0.3f, 0.4f),
            Flame = SpriteSheet.SoftDot,
            Puffs = [new TrailPuff { PerSecond = 3.3f, Offset = new Vector3(1f, -2f, 0.5f), Flip = true, Sheet = SpriteSheet.SoftLine },
                new TrailPuff { Priority = -4 }],
        };
        var text = LookText.Write(style);
        // Puffs are written first, and a sheet is written as a name such as @Forge:soft-line
        // rather than as its data.
        Assert.StartsWith("{Puffs=[{Sheet=@Forge:soft-line;PerSecond=3.3;", text);
        // RibbonStep, never set here, is still written with its value, and the Additive blend is
        // written as the number 1.
        Assert.Contains(";RibbonPoints=7;RibbonStep=0.016666668;RibbonBlend=1;RibbonWidth=0.1;", text);
        Assert.DoesNotContain("Glow=", text);

        var back = LookText.Read<TrailStyle>(text);
        // Writing what was read yields the same text, so nothing is lost or reordered in the round
        // trip.
        Assert.Equal(text, LookText.Write(back));
        Assert.Equal((7, FxBlend.Additive, new Color(0.1f, 0.2f, 0.3f, 0.4f)), (back.RibbonPoints, back.RibbonBlend, back.RibbonHead));
        // Reading resolves sheet names back to the same SpriteSheet instances.
        Assert.Same(SpriteSheet.SoftDot, back.Flame);
        Assert.Equal(2, back.Puffs.Length);
        Assert.Equal((3.3f, new Vector3(1f, -2f, 0.5f), true), (back.Puffs[0].PerSecond, back.Puffs[0].Offset, back.Puffs[0].Flip));
        Assert.Same(SpriteSheet.SoftLine, back.Puffs[0].Sheet);
        Assert.Equal(-4, back.Puffs[1].Priority);
    }

    [Fact]
    public void LookTextSkipsWhatItDoesNotKnowAndKeepsDefaultsForShortValues()
    {
        _ = Started.Game;
        // Unknown keys, with any nested brackets, are skipped. The three-part RibbonHead keeps its
        // default white. A missing Puffs list reads as empty, not null.
        var back = LookText.Read<TrailStyle>("{Old=1.5;Older=[{A=[{}];}{}];RibbonHead=1,0,0;Flip=1;RibbonPoints=4;}");
        Assert.Equal(4, back.RibbonPoints);
        Assert.Equal(Color.white, back.RibbonHead);
        Assert.Empty(back.Puffs);
        Assert.Throws<ArgumentNullException>(() => LookText.Write(null));
    }

    /// <summary>
    /// Cases: empty text, wrong opening bracket, unclosed object, a non-number, a key with no
    /// value, a number too large for an int, and an object where a list belongs.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("[RibbonPoints=4;]")]
    [InlineData("{RibbonPoints=4")]
    [InlineData("{RibbonPoints=four;}")]
    [InlineData("{RibbonPoints;}")]
    [InlineData("{RibbonPoints=99999999999;}")]
    [InlineData("{Puffs={};}")]
    public void UnreadableLookTextGivesNullAndIsLogged(string text)
    {
        _ = Started.Game;
        Assert.Null(LookText.Read<TrailStyle>(text));
        // Besides giving null, a failed read logs an error that names the style type.
        Assert.Contains(Started.Errors(), line => line.Contains("a TrailStyle look could not be read back"));
    }
}
