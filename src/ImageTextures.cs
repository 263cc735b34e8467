/*
 * Decodes images into textures keyed by a string plus a linear flag, and caches both successes and
 * failures so each such key is decoded at most once per instance. A decode whose size differs from
 * the requested width and height is destroyed and recorded as a failure. Dispose destroys the
 * cached textures and clears both caches.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

// Decodes each image once per key and caches the texture, or the failure code
// when decoding failed or gave the wrong size.
public sealed class ImageTextures : IDisposable
{
	private readonly bool _surface, _keep;
	private readonly Dictionary<string, Texture2D> _textures = new(StringComparer.Ordinal);
	private readonly Dictionary<string, string> _failures = new(StringComparer.Ordinal);

	public ImageTextures(bool surface = false, bool keep = false)
	{
		_surface = surface;
		_keep = keep;
	}

	public bool TryGet(string key, byte[] png, int width, int height,
		out Texture2D texture, out string code, out Exception error, bool linear = false)
	{
		code = "";
		error = null;
		// Linear and non-linear decodes of one key are cached apart, e.g. "rock" and
		// "rock|linear".
		string cache = linear ? key + "|linear" : key;
		// A cached failure returns its code again without retrying, and error stays null.
		if (_failures.TryGetValue(cache, out string failed)) { texture = null; code = failed; return false; }
		if (_textures.TryGetValue(cache, out texture)) return true;

		texture = Images.Decode(png, out string upstream, linear, _surface, _surface,
			Math.Max(width, height), width, height);
		if (texture == null || texture.width != width || texture.height != height)
		{
			if (texture != null) UnityEngine.Object.Destroy(texture);
			texture = null;
			_failures[cache] = code = "image-decode-failed";
			if (upstream.Length > 0) error = new InvalidOperationException(upstream);
			return false;
		}
		texture.name = "Forge image " + cache;
		texture.filterMode = _surface ? FilterMode.Trilinear : FilterMode.Bilinear;
		texture.wrapMode = _surface ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
		// Surface textures get their mipmaps updated and stop being CPU-readable.
		if (_surface) texture.Apply(true, true);
		if (_keep) Assets.Keep(texture);
		_textures.Add(cache, texture);
		return true;
	}

	public void Dispose()
	{
		foreach (var texture in _textures.Values)
			if (texture != null) UnityEngine.Object.Destroy(texture);
		_textures.Clear();
		_failures.Clear();
	}
}
