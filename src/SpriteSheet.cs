using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>One texture cut into a grid of cells, each sprite drawing one cell of it.</summary>
public sealed class SpriteSheet
{
    /// <summary>A sheet a mod handed over, named <c>{its pack}:{name}</c>.</summary>
    private static readonly NameTable<SpriteSheet> All = new();

    /// <summary>The built-in soft dot and soft line, made on first use.</summary>
    private static SpriteSheet _softDot, _softLine;

    private readonly Texture2D _texture;
    private readonly System.Func<Texture2D> _make;
    private Texture2D _made;
    private Material _alpha, _additive;
    private Mesh[] _cells;
    internal readonly int Seen;

    private SpriteSheet(string name, Texture2D texture, System.Func<Texture2D> make,
        int columns, int rows, int frames, FxBlend blend, bool sheddable)
    {
        Name = name;
        _texture = texture;
        _make = make;
        Columns = columns;
        Rows = rows;
        Frames = frames;
        Blend = blend;
        Sheddable = sheddable;
        Seen = RecordingNames.Of(name);
    }

    public string Name { get; }
    public int Columns { get; }
    public int Rows { get; }
    public int Frames { get; }
    public FxBlend Blend { get; }
    public bool Sheddable { get; }

    /// <summary>
    /// Made on first read, so nothing is built before a sprite needs it; later reads return the
    /// same sheet.
    /// </summary>
    public static SpriteSheet SoftDot => _softDot ??= BuiltIn(ForgeCatalog.SoftDot, Shaders.SoftDot);
    public static SpriteSheet SoftLine => _softLine ??= BuiltIn(ForgeCatalog.SoftLine, Shaders.SoftLine);

    /// <summary>
    /// A mod's sheet, registered under <paramref name="name"/>. <paramref name="frames"/> of 0 uses every cell of the grid.
    /// <paramref name="sheddable"/> lets the pool fade its sprites out when the screen is crowded.
    /// Returns null, logging once, when there is no texture, the grid does not fit or the name is refused.
    /// </summary>
    public static SpriteSheet Register(string modId, string name, Texture2D texture,
        int columns, int rows, FxBlend blend, bool sheddable = false, int frames = 0)
    {
        // An empty mod id logs under the plug-in's own name.
        var log = Log.For(string.IsNullOrEmpty(modId) ? Plugin.Id : modId);
        if (texture == null)
        {
            log.ErrorOnce("visual-sprite-sheet-not-registered-no-texture", "ForgeVisual sprite sheet " + name + " not registered: no texture.");
            return null;
        }
        // Frames of 0 means the whole grid, so only more frames than cells, or a grid with no
        // cells, is refused.
        if (columns < 1 || rows < 1 || frames < 0 || frames > columns * rows)
        {
            log.ErrorOnce("visual-sprite-sheet-not-registered-x-grid", "ForgeVisual sprite sheet " + name + " not registered: a " + columns + " x " + rows + " grid with " + frames + " frames does not fit.");
            return null;
        }
        // Checked before the texture is kept.
        if (VisualNames.TrySplit(name, out var pack, out _, out _))
        {
            var why = VisualNames.CheckPack(pack, false);
            if (why != null)
            {
                log.ErrorOnce("visual-sprite-sheet-not-registered", "ForgeVisual sprite sheet " + name + " not registered: " + why + ".");
                return null;
            }
        }
        // Kept before the name is added to the table, so a refused duplicate name still leaves the
        // texture kept.
        Assets.Keep(texture);
        // With a 4 x 2 grid and frames 0, the sheet has 8 frames.
        var sheet = new SpriteSheet(name, texture, null, columns, rows, frames == 0 ? columns * rows : frames, blend, sheddable);
        // A non-null result is the reason the name was refused, and the sheet is dropped.
        var error = All.Add(name, sheet);
        if (error != null)
        {
            log.ErrorOnce("visual-sprite-sheet-not-registered", "ForgeVisual sprite sheet " + name + " not registered: " + error + ".");
            return null;
        }
        return sheet;
    }

    /// <summary>By its full name; a name nothing holds is logged once and gives null.</summary>
    public static SpriteSheet Get(string name)
    {
        // The built-in names resolve here and are never added to the table, so a mod cannot
        // register over them.
        if (name == VisualNames.Join(VisualNames.Forge, ForgeCatalog.SoftDot)) return SoftDot;
        if (name == VisualNames.Join(VisualNames.Forge, ForgeCatalog.SoftLine)) return SoftLine;
        if (All.TryGet(name, out var sheet)) return sheet;
        // Reported only on the first miss for this name; every miss still returns null.
        if (Missing.First("sprite sheet", name))
            Plugin.Logger.ErrorOnce("visual-has-no-sprite-sheet-sprite-sheet", "ForgeVisual has no sprite sheet " + name + ": " + Missing.Why(name, p => p == VisualNames.Forge || SheetPack(p), "sprite sheet") + ".");
        return null;
    }

    /// <summary>
    /// True when any held name sits under this pack, which lets the miss message tell a wrong item
    /// from a wrong pack.
    /// </summary>
    private static bool SheetPack(string pack)
    {
        foreach (var held in All.Names)
            if (held.StartsWith(pack + ":", System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Built-ins have no kept texture, only a maker, and are a single additive cell.
    /// </summary>
    private static SpriteSheet BuiltIn(string item, System.Func<Texture2D> make) =>
        new(VisualNames.Join(VisualNames.Forge, item), null, make, 1, 1, 1, FxBlend.Additive, false);

    /// <summary>
    /// Each blend builds its material once and then reuses it.
    /// </summary>
    internal Material Material(FxBlend blend) =>
        blend == FxBlend.Additive
            ? _additive ??= Shaders.Make(Texture, blend, Name + " additive")
            : _alpha ??= Shaders.Make(Texture, blend, Name + " alpha");

    internal Texture2D Texture
    {
        get
        {
            if (_texture != null) return _texture;
            // A made texture that the engine has collected is made again rather than handed out
            // dead.
            if (_made == null || _made.WasCollected) _made = _make();
            return _made;
        }
    }

    internal Mesh[] Cells
    {
        get
        {
            // The cell meshes are rebuilt once the engine has collected them; the first mesh
            // stands for the whole set.
            if (_cells != null && (_cells.Length == 0 || !_cells[0].WasCollected)) return _cells;
            var cells = new Mesh[Frames];
            // One mesh per frame, cell i of the grid, named after the sheet and the index.
            for (var i = 0; i < cells.Length; i++) cells[i] = Shaders.Cell(Columns, Rows, i, Name + "#" + i);
            return _cells = cells;
        }
    }
}
