namespace ForgeVisual;

/// <summary>How a beam is drawn. Mutable, and cheap to change in place.</summary>
public sealed class BeamStyle
{
    /// <summary>The bright line along a beam, in world units.</summary>
    public float CoreWidth { get; set; } = 0.03f;
    /// <summary>How much wider the core gets, per metre from the camera to the line.</summary>
    public float CorePerMetre { get; set; } = 0.0014f;
    /// <summary>The soft body of a beam, in world units.</summary>
    public float GlowWidth { get; set; } = 0.34f;
    /// <summary>How sharply the core's profile falls off. Higher is thinner.</summary>
    public float CoreSharpness { get; set; } = 1.1f;
    /// <summary>How sharply the glow's profile falls off.</summary>
    public float GlowSharpness { get; set; } = 3.2f;
    /// <summary>The core's opacity at peak.</summary>
    public float CoreOpacity { get; set; } = 0.9f;
    /// <summary>The glow's opacity at peak.</summary>
    public float GlowOpacity { get; set; } = 0.45f;
    /// <summary>Whether the beam is drawn as a column.</summary>
    public bool Column { get; set; } = true;
    /// <summary>The flare's size, in world units. Zero shows no flare.</summary>
    public float FlareSize { get; set; }
    /// <summary>The flare's opacity at peak.</summary>
    public float FlareOpacity { get; set; } = 0.6f;
    /// <summary>Whether the flare sits at the beam's end rather than its start.</summary>
    public bool FlareAtEnd { get; set; }
    /// <summary>How far the flare is raised off its point, in world units.</summary>
    public float FlareLift { get; set; }
}

/// <summary>A drawn shaft of light between two points.</summary>
/// <remarks>
/// A core line, a glow line behind it, and an optional flare. <see cref="Show"/> only moves the
/// lines' positions and starts no coroutine, so it is safe to call once per beam per frame.
/// </remarks>
public sealed class Beam
{
    /// <summary>
    /// Property ids are looked up once and shared by every beam.
    /// </summary>
    private static readonly int ColorId = UnityEngine.Shader.PropertyToID("_Color");
    private static readonly int HotId = UnityEngine.Shader.PropertyToID("_Hot");
    private static readonly int StateId = UnityEngine.Shader.PropertyToID("_State");
    private static readonly int ShapeId = UnityEngine.Shader.PropertyToID("_Shape");
    private static readonly int RevealId = UnityEngine.Shader.PropertyToID("_Reveal");
    /// <summary>
    /// One property block serves every beam; each Draw fills it fully before applying it, so no
    /// values leak between beams.
    /// </summary>
    private static readonly UnityEngine.MaterialPropertyBlock Block = new();

    private readonly UnityEngine.GameObject _object;
    private readonly UnityEngine.LineRenderer _core;
    private readonly UnityEngine.LineRenderer _glow;
    private readonly UnityEngine.MeshRenderer _flare;

    private UnityEngine.Vector3 _from;
    private UnityEngine.Vector3 _to;
    private float _born;
    private int _key;

    /// <summary>Whether the beam is still held out. Cleared the moment it is released.</summary>
    internal bool Live;

    internal Beam(UnityEngine.GameObject o, UnityEngine.LineRenderer core, UnityEngine.LineRenderer glow, UnityEngine.MeshRenderer flare)
    {
        _object = o;
        _core = core;
        _glow = glow;
        _flare = flare;
    }

    /// <summary>The overall opacity, over and above the style's.</summary>
    public float Opacity { get; set; } = 1f;
    /// <summary>A multiplier on both the core's width and the glow's, for a beam that grows.</summary>
    public float Width { get; set; } = 1f;
    /// <summary>A separate multiplier on the core's width alone.</summary>
    public float CoreScale { get; set; } = 1f;
    /// <summary>Scales the flare's size without changing its tint or opacity.</summary>
    public float FlareScale { get; set; } = 1f;
    /// <summary>Multiplies the core's opacity.</summary>
    public float CoreLevel { get; set; } = 1f;
    /// <summary>Multiplies the glow's opacity.</summary>
    public float GlowLevel { get; set; } = 1f;
    /// <summary>Multiplies the flare's opacity without touching its size.</summary>
    public float FlareLevel { get; set; } = 1f;
    /// <summary>Multiplies only the glow's width.</summary>
    public float GlowWidthScale { get; set; } = 1f;
    /// <summary>The style.</summary>
    public BeamStyle Style { get; internal set; }
    /// <summary>The beam's colour.</summary>
    public UnityEngine.Color Colour { get; set; }
    /// <summary>The beam's hot colour.</summary>
    public UnityEngine.Color Hot { get; set; }

    /// <summary>Whether the beam is drawn.</summary>
    public bool Visible { get; private set; }
    /// <summary>Whether the beam still stands.</summary>
    public bool Alive => Live && _object is not null && !_object.WasCollected;

    /// <summary>Hold the beam's two ends.</summary>
    public void Show(UnityEngine.Vector3 from, UnityEngine.Vector3 to)
    {
        if (!Alive)
        {
            return;
        }
        _from = from;
        _to = to;
        // Index 0 is the start and index 1 the end; each line has exactly two positions.
        _core.SetPosition(0, from);
        _core.SetPosition(1, to);
        _glow.SetPosition(0, from);
        _glow.SetPosition(1, to);
        // SetActive runs only on the first Show after Hide or Begin, so calling Show every frame
        // stays cheap.
        if (!Visible)
        {
            Visible = true;
            _object.SetActive(true);
        }
        if (ForgeCore.Recording.Watched)
        {
            ForgeCore.ShownEffect shown = new(ForgeCore.ShownKind.BeamShown, 0, _key, from, to, Width, Colour, true, Opacity, 0f, Style);
            ForgeCore.Recording.Effect(ref shown);
        }
        // Drawn at once so a newly shown beam does not lag a frame behind its new ends.
        Draw(Scene.Now);
    }

    /// <summary>Stop drawing it, without letting it go.</summary>
    public void Hide()
    {
        // A hide is recorded only when the beam was visible, so repeated Hide calls record
        // nothing.
        if (Visible && ForgeCore.Recording.Watched)
        {
            ForgeCore.ShownEffect shown = new(ForgeCore.ShownKind.BeamHidden, 0, _key, default, default, float.NaN, Colour, true, 0f, 0f, null);
            ForgeCore.Recording.Effect(ref shown);
        }
        Visible = false;
        if (_object is not null && !_object.WasCollected)
        {
            _object.SetActive(false);
        }
    }

    /// <summary>Give it back.</summary>
    public void Release() => Beams.Release(this);

    internal void Begin(BeamStyle style, UnityEngine.Color colour)
    {
        Style = style;
        Colour = colour;
        // The hot colour is 65% of the way to white; for pure red (1,0,0) it is (1,0.65,0.65).
        Hot = UnityEngine.Color.Lerp(colour, UnityEngine.Color.white, 0.65f);
        CoreScale = 1f;
        GlowWidthScale = 1f;
        CoreLevel = 1f;
        GlowLevel = 1f;
        FlareScale = 1f;
        FlareLevel = 1f;
        // Every multiplier is reset because a pooled beam keeps the values of its last user.
        Width = Opacity = 1f;
        _born = Scene.Now;
        _key = Fx.NewKey();
        Visible = false;
        Live = true;
        // A reused beam starts hidden until Show gives it ends.
        _object.SetActive(false);
    }

    internal void Draw(float now)
    {
        if (!Visible)
        {
            return;
        }
        float age = now - _born;
        float length = (_to - _from).magnitude;
        // A non-column beam passes 1 into the shader's shape vector, a column beam passes 0.
        float column = Style.Column ? 0f : 1f;

        // The core widens with distance, so a beam far off does not thin out to nothing.
        float dist = Scene.HasEye ? DistanceToSegment(Scene.Eye, _from, _to) : 10f;
        // The core never gets thinner than CoreWidth; with the defaults, distance takes over past
        // about 21.4 m (0.03 / 0.0014).
        _core.widthMultiplier = System.Math.Max(Style.CoreWidth, dist * Style.CorePerMetre) * Width * CoreScale;
        _glow.widthMultiplier = Style.GlowWidth * Width * GlowWidthScale;

        // Reveal, colour and hot are set once and shared by the core, glow and flare; only state
        // and shape change between them.
        Block.SetFloat(RevealId, 0f);
        Block.SetColor(ColorId, Colour);
        Block.SetColor(HotId, Hot);
        Block.SetVector(StateId, new(age, 0f, 0f, Style.CoreOpacity * Opacity * CoreLevel));
        Block.SetVector(ShapeId, new(length, 0f, Style.CoreSharpness, column));
        _core.SetPropertyBlock(Block);

        Block.SetVector(StateId, new(age, 0f, 0f, Style.GlowOpacity * Opacity * GlowLevel));
        Block.SetVector(ShapeId, new(length, 0f, Style.GlowSharpness, column));
        _glow.SetPropertyBlock(Block);

        bool flare = Style.FlareSize > 0f;
        // The enabled flag is written only when it changes.
        if (_flare.enabled != flare)
        {
            _flare.enabled = flare;
        }
        if (!flare)
        {
            return;
        }
        UnityEngine.Vector3 at = (Style.FlareAtEnd ? _to : _from) + UnityEngine.Vector3.up * Style.FlareLift;
        UnityEngine.Transform t = _flare.transform;
        t.position = at;
        if (Scene.HasEye)
        {
            UnityEngine.Vector3 to = at - Scene.Eye;
            // Below 1 cm from the eye, LookRotation would get a near-zero direction, so the last
            // rotation is kept.
            if (to.sqrMagnitude > 0.0001f)
            {
                t.rotation = UnityEngine.Quaternion.LookRotation(to);
            }
        }
        t.localScale = UnityEngine.Vector3.one * (Style.FlareSize * FlareScale);
        Block.SetVector(StateId, new(age, 0f, 0f, Style.FlareOpacity * Opacity * FlareLevel));
        // The flare passes 2 in the shape vector's second slot and a zero length.
        Block.SetVector(ShapeId, new(0f, 2f, 0f, 0f));
        _flare.SetPropertyBlock(Block);
    }

    private static float DistanceToSegment(UnityEngine.Vector3 p, UnityEngine.Vector3 a, UnityEngine.Vector3 b)
    {
        UnityEngine.Vector3 ab = b - a;
        // A segment shorter than 1 mm is treated as the point a, which avoids dividing by nearly
        // zero.
        float t = ab.sqrMagnitude > 1e-6f
            ? UnityEngine.Mathf.Clamp01(UnityEngine.Vector3.Dot(p - a, ab) / ab.sqrMagnitude)
            : 0f;
        return (a + ab * t - p).magnitude;
    }

    internal UnityEngine.GameObject Object => _object;
}
