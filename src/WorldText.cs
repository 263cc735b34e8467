using UnityEngine;
using TMPro;

namespace ForgeVisual;

/// <summary>How a <see cref="WorldText"/> is styled: size, colour, alignment, pivot, line spacing and depth behaviour.</summary>
public sealed record WorldTextStyle
{
    /// <summary>The font's size.</summary>
    public float FontSize { get; init; } = 3f;

    /// <summary>The text's colour.</summary>
    public Color Color { get; init; } = Color.white;

    /// <summary>How the text is aligned within its box.</summary>
    public TextAlignmentOptions Alignment { get; init; } = TextAlignmentOptions.Bottom;

    /// <summary>Where the box's pivot sits: by default its bottom centre, so a label stands on its point.</summary>
    public Vector2 Pivot { get; init; } = new Vector2(0.5f, 0f);

    /// <summary>The extra spacing between lines.</summary>
    public float LineSpacing { get; init; }

    /// <summary>Whether the text is depth-tested against the world instead of drawn on top of everything.</summary>
    public bool SceneDepth { get; init; }

    /// <summary>A style with every value filled with its default.</summary>
    public static readonly WorldTextStyle Default = new();
}

/// <summary>TextMeshPro text in the world, as a child of a transform, for effects that draw a label over a body in 3D.</summary>
public sealed class WorldText
{
    private static readonly int ZTestMode = Shader.PropertyToID("_ZTestMode"),
    GuiZTestMode = Shader.PropertyToID("unity_GUIZTestMode");
    private readonly GameObject _object;
    private readonly Transform _transform;
    private readonly TextMeshPro _text;
    private Material? _material;
    private Transform? _camera;
    private Quaternion _rotation;
    private bool _rotationKnown, _shown;
    private Vector3 _position;
    private bool _positionKnown;

    private WorldText(GameObject target, TextMeshPro text)
    {
        _object = target; _text = text; _transform = target.transform;
    }

    /// <summary>A new text child of <paramref name="parent"/>, ready to show over some body.</summary>
    /// <remarks>
    /// The text is made hidden; show it with <see cref="SetShown"/>.
    /// </remarks>
    public static WorldText Create(Transform? parent, string name) => Create(parent, name, WorldTextStyle.Default);

    /// <inheritdoc cref="Create(Transform, string)"/>
    public static WorldText Create(Transform? parent, string name, WorldTextStyle style)
    {
        GameObject target = new GameObject(name);
        if (parent != null)
        {
            // False keeps the local position, rotation and scale at their defaults instead of
            // preserving the world pose from before parenting.
            target.transform.SetParent(parent, false);
        }
        TextMeshPro text = target.AddComponent<TextMeshPro>();
        var result = new WorldText(target, text);
        try
        {
            // Plain text: brackets in the content are not read as tags.
            text.richText = false;
            text.enableAutoSizing = false;
            text.enableWordWrapping = true;
            text.alignment = style.Alignment;
            text.fontSize = style.FontSize;
            text.color = style.Color;
            text.lineSpacing = style.LineSpacing;
            text.rectTransform.pivot = style.Pivot;

            if (style.SceneDepth)
            {
                // The font material is instanced for this text, so the shared one's depth test is left alone.
                result._material = text.fontMaterial;
                // In Unity's comparison functions 4 is LessEqual, so text behind scenery is hidden
                // by it, as with ordinary geometry.
                result._material.SetFloat(ZTestMode, 4f);
                result._material.SetFloat(GuiZTestMode, 4f);
            }
        }
        catch
        {
            // The half-built object is destroyed before the error goes on, so a failing style
            // leaves no orphan behind in the scene.
            result.Destroy();
            throw;
        }
        // The text starts hidden, in step with the shown flag being false; SetShown is the only
        // way to show it.
        target.SetActive(false);
        return result;
    }

    /// <summary>The text's own object.</summary>
    public GameObject Root => _object;

    /// <summary>The text's own component.</summary>
    public TextMeshPro Text => _text;
    /// <summary>Whether the text has not been destroyed.</summary>
    public bool Alive => _object != null && !_object.WasCollected && _text != null && !_text.WasCollected && _transform != null && !_transform.WasCollected;
    /// <summary>Whether the text is shown.</summary>
    public bool Shown => _shown && Alive && _object.activeSelf;
    /// <summary>Shows <see cref="Root"/> if the boolean is true, hides it if false.</summary>
    public void SetShown(bool shown)
    {
        // The cached flag skips the call when nothing has changed; a text destroyed underneath it
        // is left alone.
        if (_shown == shown || !Alive)
        {
            return;
        }
        _object.SetActive(shown); _shown = shown;
    }

    /// <summary>Put a string in the text and size its box to it, returning its preferred size at the given width.</summary>
    /// <remarks>
    /// The box's height is <paramref name="height"/> when given, and the preferred height otherwise.
    /// </remarks>
    public Vector2 SetContent(string content, float lineWidth, float? height = null)
    {
        _text.SetText(content, true);
        Vector2 size = _text.GetPreferredValues(content, lineWidth, float.PositiveInfinity);
        // The width is always the line width passed in; only the height follows the content unless
        // a height is given.
        _text.rectTransform.sizeDelta = new Vector2(lineWidth, height ?? size.y);
        return size;
    }

    /// <summary>Move the text within its parent, skipping the write when the position has not changed.</summary>
    public void SetLocalPosition(Vector3 position)
    {
        // Compared field by field with exact equality, so any change at all, however small, still
        // gets written.
        if (_positionKnown && _position.x == position.x && _position.y == position.y && _position.z == position.z)
        {
            return;
        }
        _transform.localPosition = position;
        _position = position;
        _positionKnown = true;
    }

    /// <summary>Destroy the text with its object.</summary>
    /// <remarks>
    /// The depth-tested material, when one was made, is destroyed with it.
    /// </remarks>
    public void Destroy()
    {
        if (_object != null && !_object.WasCollected)
        {
            Object.Destroy(_object);
        }
        if (_material != null && !_material.WasCollected)
        {
            Object.Destroy(_material);
        }
        // The material is cleared so a second Destroy call does nothing more with it.
        _material = null;
        _shown = false;
    }
}
