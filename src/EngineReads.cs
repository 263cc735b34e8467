/*
 * Binds Unity engine internal calls once through IL2CPP and reads transform position, rotation,
 * screen height and optionally renderer bounds through them. Prepare must return true before
 * Position, Rotation or ScreenHeight are called, since those invoke the bound delegates directly.
 * A failure binding a required call is kept in _failure, so every later Prepare returns false with
 * the same reason instead of retrying. The bounds call is bound separately, so its absence only
 * turns Center off.
 */
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeVisual;

/// <summary>Engine reads the game's interop does not surface, each the game's own icall bound once.</summary>
static class EngineReads
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadBounds(IntPtr self, out Bounds value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ReadInt();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadQuaternion(IntPtr self, out Quaternion value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReadVector(IntPtr self, out Vector3 value);

    static ReadBounds _bounds;
    static ReadVector _position;
    static ReadQuaternion _rotation;
    static ReadInt _screenHeight;
    static string _failure;

    /// <summary>
    /// A non-null _position marks a finished bind, so a repeat call returns true at once with why
    /// left empty.
    /// </summary>
    internal static bool Prepare(out string why)
    {
        why = _failure ?? "";
        if (_failure != null) return false;
        if (_position != null) return true;
        try
        {
            // If any of these three throws, the outer catch clears _position and records the
            // message, so a partly bound state is never taken as ready.
            _position = IL2CPP.ResolveICall<ReadVector>("UnityEngine.Transform::get_position_Injected");
            _rotation = IL2CPP.ResolveICall<ReadQuaternion>("UnityEngine.Transform::get_rotation_Injected");
            _screenHeight = IL2CPP.ResolveICall<ReadInt>("UnityEngine.Screen::get_height");
            // The renderer's bounds are optional: without them an outline follows the enemy's
            // agent instead of its drawn body.
            try { _bounds = IL2CPP.ResolveICall<ReadBounds>("UnityEngine.Renderer::get_bounds_Injected"); }
            catch (Exception e) { _bounds = null; Plugin.Logger.ErrorOnce("visual-renderer-bounds-call-missing-so-outline", "The renderer bounds call is missing, so an outline follows the enemy's agent instead of its drawn body during wake-up and climb-out animations: " + e); }
            return true;
        }
        catch (Exception e) { _position = null; why = _failure = e.ToString(); return false; }
    }

    internal static Vector3 Position(Transform t)
    {
        _position(t.Pointer, out var value);
        return value;
    }

    /// <summary>Where the renderer's bounds are centred; false when the bounds call is missing.</summary>
    internal static bool Center(Renderer r, out Vector3 center)
    {
        center = default;
        // When the optional bounds call could not be bound, center stays default and the caller
        // gets false instead of a read.
        if (_bounds == null) return false;
        _bounds(r.Pointer, out var b);
        center = b.center;
        return true;
    }

    internal static Quaternion Rotation(Transform t)
    {
        _rotation(t.Pointer, out var value);
        return value;
    }

    /// <summary>
    /// Asked of the engine on every call rather than cached, so a resized screen is seen at once.
    /// </summary>
    internal static int ScreenHeight() => _screenHeight();
}
