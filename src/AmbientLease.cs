namespace ForgeVisual;

/// <summary>
/// A held hold on the level's own lighting. <see cref="Active"/> turns false once none of the
/// light's fields are still under the mod's hand.
/// </summary>
public sealed class AmbientLease
{
    /// <summary>
    /// Each entry is null while its field is left to the game, and is replaced whenever Set holds a
    /// new value.
    /// </summary>
    private FieldLeases<float>.Entry _intensity;
    private FieldLeases<float>.Entry _range;
    private FieldLeases<UnityEngine.Color>.Entry _color;
    private FieldLeases<UnityEngine.Color>.Entry _playerColor;
    private bool _released;

    /// <summary>The held position, for a light built here.</summary>
    private bool _placed;
    private UnityEngine.Vector3 _place;
    private nint _placedLight;

    internal AmbientLease(string owner) => Owner = owner;

    /// <summary>The mod that asked for the light.</summary>
    public string Owner { get; }

    /// <summary>Whether the brightness, range or light colour is still under the mod's hand.</summary>
    public bool Active => !_released &&
        ((_intensity is not null && _intensity.Alive) || (_range is not null && _range.Alive) || (_color is not null && _color.Alive));

    /// <summary>A bit for each tracked field still under the mod's hand.</summary>
    public int OwnedFields => _released ? 0 :
        Owns(Ambient.Intensity, _intensity, 1) |
        Owns(Ambient.Range, _range, 2) |
        Owns(Ambient.LightColor, _color, 4) |
        Owns(Ambient.PlayerColor, _playerColor, 8);

    /// <summary>
    /// Asks the shared field table, not just the entry, so a field lost to another holder reads as
    /// not owned.
    /// </summary>
    private static int Owns<T>(FieldLeases<T> field, FieldLeases<T>.Entry entry, int bit) where T : struct =>
        entry is not null && field.Owns(entry) ? bit : 0;

    /// <summary>Hold the light's brightness, range and colour. Null leaves a field to the game.</summary>
    public void Set(float? brightness, float? range, UnityEngine.Color? color, float seconds = 0f)
    {
        if (_released)
        {
            return;
        }
        // Each field is handled on its own: a null value drops only that field, and the others
        // keep what they hold.
        Hold(Ambient.Intensity, ref _intensity, brightness, seconds);
        Hold(Ambient.Range, ref _range, range, seconds);
        // The one colour holds both the light's colour and the players' colour.
        Hold(Ambient.LightColor, ref _color, color, seconds);
        Hold(Ambient.PlayerColor, ref _playerColor, color, seconds);
    }

    private static void Hold<T>(FieldLeases<T> field, ref FieldLeases<T>.Entry entry, T? value, float seconds) where T : struct
    {
        if (value is { } v)
        {
            // When Bind fails the entry becomes null, so Active and OwnedFields report nothing
            // held for this field.
            entry = Ambient.Bind() ? field.Hold(entry, v, seconds) : null;
            return;
        }
        if (entry is not null)
        {
            // The drop runs over the same seconds as the hold, so a field can fade back to the
            // game.
            field.Drop(entry, seconds);
            entry = null;
        }
    }

    /// <summary>Hand every field back, and move a placed light home.</summary>
    public void Release(float seconds = 0f)
    {
        if (_released)
        {
            return;
        }
        // Dropping runs before _released is set, because Set returns early once the lease is
        // released.
        Set(null, null, null, seconds);
        _released = true;
        if (_placed)
        {
            EffectLight? light = Ambient.Light;
            // The position is restored only when the scene's light is still the same native object
            // that was moved.
            if (light is not null && light.Pointer == _placedLight)
            {
                light.transform.localPosition = _place;
            }
        }
        _placed = false;
    }
}
