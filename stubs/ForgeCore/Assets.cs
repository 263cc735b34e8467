// Replacement of ForgeCore's asset helpers (not the published one): bundles loaded once per mod and
// key, assets read from them by type, objects kept from unloading, the game's own loaded assets,
// and PNG decoding handed on to StbImageSharp.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeCore;

public static class Assets
{
    static readonly Dictionary<string, AssetBundle> Loaded = new();

    public static AssetBundle? Load(string modId, string path) =>
        Bundle(modId, path, () => AssetBundle.LoadFromFile(path), "the bundle file " + path);

    public static AssetBundle? LoadBytes(string modId, string key, byte[] bytes) =>
        Bundle(modId, key, () => AssetBundle.LoadFromMemory(bytes), "the embedded bundle " + key);

    // A bundle is loaded once per mod and key (the engine refuses to load one twice); a failure is logged.
    static AssetBundle? Bundle(string modId, string key, Func<AssetBundle> load, string what)
    {
        string id = modId + "|" + key;
        if (Loaded.TryGetValue(id, out var held) && held != null) return held;
        AssetBundle bundle;
        try
        {
            bundle = load();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            bundle = null!;
        }
        if (bundle == null)
        {
            Log.For(modId).ErrorOnce("asset-bundle-not-loaded-" + key, $"{modId}: {what} could not be loaded.");
            return null;
        }
        return Loaded[id] = Keep(bundle);
    }

    // The asset of that name and type, or null (quietly: callers probe names and say what is missing).
    public static T? Get<T>(string modId, AssetBundle bundle, string name) where T : Object => bundle.LoadAsset<T>(name);

    // Marks the object so unloading unused assets (a level change) leaves it alone.
    public static T Keep<T>(T asset) where T : Object?
    {
        if (asset != null) asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return asset;
    }
}

public static class GameAssets
{
    // One of the game's loaded assets by its path, or null.
    public static T? Get<T>(string path) where T : Object => AssetShardManager.GetLoadedAsset(path, true) as T;
}

public static class NativeObjects
{
    // Whether the object is missing or its engine side was destroyed.
    public static bool Gone(Object? obj) => obj is null || obj.WasCollected;
}

public static class Images
{
    // A PNG as an RGBA texture, rows bottom-up as the engine keeps them. Null, with the reason in
    // upstream, when it does not decode, is over maxSize, or is not width x height.
    public static Texture2D? Decode(byte[] png, out string upstream, bool linear, bool mipChain, bool anisotropic,
        int maxSize, int width, int height)
    {
        upstream = "";
        try
        {
            var info = ImageInfo.FromStream(new MemoryStream(png));
            if (info == null)
            {
                upstream = "not an image StbImageSharp reads";
                return null;
            }
            var (w, h) = (info.Value.Width, info.Value.Height);
            if (w > maxSize || h > maxSize || w != width || h != height)
            {
                upstream = $"the image is {w}x{h}, not {width}x{height} (at most {maxSize})";
                return null;
            }
            var image = ImageResult.FromMemory(png, ColorComponents.RedGreenBlueAlpha);
            var rows = new byte[image.Data.Length];
            int stride = w * 4;
            for (int y = 0; y < h; y++) Array.Copy(image.Data, y * stride, rows, (h - 1 - y) * stride, stride);
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, mipChain, linear);
            texture.LoadRawTextureData(rows);
            if (anisotropic) texture.anisoLevel = 8;
            texture.Apply(mipChain, false);
            return texture;
        }
        catch (Exception e)
        {
            upstream = e.Message;
            return null;
        }
    }
}
