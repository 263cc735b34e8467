// Replacement of ForgeCore's small game and maths helpers (not the published one): the local player
// and its network id, the floor under a point, an enemy's alert levels, vector and matrix sums on
// the engine's types, and copies between the game's arrays and managed ones.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace ForgeCore;

public static class Players
{
    public static PlayerAgent? Local => PlayerManager.GetLocalPlayerAgent();
}

public static class Session
{
    // The local player's network lookup, 0 with no local player.
    public static ulong LocalLookup
    {
        get
        {
            var agent = Players.Local;
            return agent != null && agent.Owner != null ? agent.Owner.Lookup : 0;
        }
    }
}

public static class Level
{
    // The level's floor under the point, at most height below it.
    public static bool FloorBelow(Vector3 point, float height, ref RaycastHit hit)
    {
        if (!Physics.Raycast(point, Vector3.down, out RaycastHit found, height, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
            return false;
        hit = found;
        return true;
    }
}

public enum EnemyAlert
{
    Idle,
    Sleeping,
    Awake,
    Hunting,
}

public static class Vec
{
    public static Vector3 Of(float x, float y, float z) => new(x, y, z);

    // The point moved by the matrix (translation included, no projection).
    public static Vector3 Point(in Matrix4x4 m, float x, float y, float z) => new(
        m.m00 * x + m.m01 * y + m.m02 * z + m.m03,
        m.m10 * x + m.m11 * y + m.m12 * z + m.m13,
        m.m20 * x + m.m21 * y + m.m22 * z + m.m23);

    public static bool Same(in Matrix4x4 a, in Matrix4x4 b)
    {
        for (int i = 0; i < 16; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    public static Matrix4x4 Multiply(in Matrix4x4 a, in Matrix4x4 b)
    {
        var r = new Matrix4x4();
        for (int row = 0; row < 4; row++)
            for (int col = 0; col < 4; col++)
                r[row, col] = a[row, 0] * b[0, col] + a[row, 1] * b[1, col] + a[row, 2] * b[2, col] + a[row, 3] * b[3, col];
        return r;
    }
}

public static class GameArrays
{
    public static T[] ToManaged<T>(this Il2CppStructArray<T> array) where T : unmanaged => array;

    public static Il2CppStructArray<T> ToGame<T>(this T[] array) where T : unmanaged => array;
}
