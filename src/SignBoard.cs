namespace ForgeVisual;

/// <summary>
/// A paneled world-space sign: an optional panel, a text label 2 cm in front of it, and teardown
/// that destroys the label before the panel.
/// </summary>
public sealed class SignBoard
{
    private readonly UnityEngine.Transform _face;
    private readonly float _width;
    private readonly float _height;
    private readonly float _padding;
    private WorldText? _text;

    private SignBoard(UnityEngine.Transform face, float width, float height, float padding, WorldBackdrop? backdrop)
    {
        _face = face;
        _width = width;
        _height = height;
        _padding = padding;
        Backdrop = backdrop;
    }

    /// <summary>Create the optional backdrop behind the label.</summary>
    public static SignBoard? TryCreate(UnityEngine.Transform face, string backdropName,
        float width, float height, float padding, UnityEngine.Color? backdrop)
    {
        WorldBackdrop? panel = null;
        if (backdrop is { } color)
        {
            // A requested panel that cannot be made fails the whole sign rather than giving a sign
            // without it.
            panel = WorldBackdrop.TryCreate(face, backdropName, color);
            if (panel is null)
            {
                return null;
            }
            // The panel starts as padding-sized until ShowText fits it to the text.
            panel.Place(new(padding * 2f, padding * 2f), default);
        }
        return new(face, width, height, padding, panel);
    }

    /// <summary>The panel when one was requested.</summary>
    public WorldBackdrop? Backdrop { get; }

    /// <summary>The label when ShowText has been called.</summary>
    public WorldText? Text => _text;

    /// <summary>
    /// Show, or overwrite, the sign's one label. Line wrapping defaults to the sign's maximum
    /// width, and the panel is sized to the rendered glyphs with the requested padding.
    /// </summary>
    public WorldText ShowText(string textName, WorldTextStyle style, string content, float? lineWidth = null)
    {
        if (_text is null)
        {
            // Centre alignment and pivot are forced over the caller's style so the label and panel
            // share a centre.
            _text = WorldText.Create(_face, textName, style with
            {
                Alignment = TMPro.TextAlignmentOptions.Center,
                Pivot = new(0.5f, 0.5f)
            });
            // The negative z puts the label 2 cm in front of the panel, at 0.01 behind.
            _text.SetLocalPosition(new(0f, 0f, -0.02f));
        }
        _text.SetShown(true);
        float width = lineWidth ?? _width;
        UnityEngine.Vector2 used = _text.SetContent(content, width, _height);
        // Width is capped at the wrap width; for width 1, text 0.8 by 0.3 and padding 0.05, the
        // panel is 0.9 by 0.4.
        Backdrop?.Place(new(UnityEngine.Mathf.Min(width, used.x) + _padding * 2f, used.y + _padding * 2f), default);
        return _text;
    }

    /// <summary>Destroy just the text, keeping the panel.</summary>
    public void DestroyText()
    {
        _text?.Destroy();
        _text = null;
    }

    /// <summary>Destroy the text, then the panel.</summary>
    public void Destroy()
    {
        // The label goes first, then the panel.
        DestroyText();
        Backdrop?.Destroy();
    }
}
