using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Gun sights built from the models embedded in ForgeVisual, each file checked
/// against the hash its descriptor names.
/// </summary>
internal static class Sights
{
    private static readonly ImportedModels Built = new(0L, true);

    /// <summary>
    /// Set a gun's sight onto its body: remove the parts the sight replaces, place
    /// the sight in the gun's own space and move the gun's sight socket to the
    /// sight's look point.
    /// </summary>
    internal static GameObject Attach(Transform root, GunSockets sockets, GunSightFit fit, Quaternion front, string name, out SightKind kind)
    {
        kind = GunSights.Kinds[fit.Sight];
        ImportedModel model = Model(fit.Sight);
        if (model == null)
        {
            return null;
        }
        foreach (string part in fit.Replace)
        {
            Transform removed = Models.Find(root, part);
            if (removed is null)
            {
                // Missing parts abort the fit before the sight is spawned, though parts already
                // removed stay removed.
                throw new InvalidDataException("The gun model " + name + " has no part " + part + " for its sight to replace.");
            }
            removed.gameObject.SetActive(false);
            // Detaching before Destroy makes the part leave the hierarchy now, because Destroy
            // takes effect only at the end of the frame.
            removed.SetParent(null, false);
            UnityEngine.Object.Destroy(removed.gameObject);
        }
        GameObject sight = model.Spawn(root, "ForgeVisual.Sight." + fit.Sight);
        sight.transform.localPosition = new Vector3(fit.At.X, fit.At.Y, fit.At.Z);
        // The inverse of the gun's front rotation lines the model's axes up with the gun's own
        // space.
        sight.transform.localRotation = Quaternion.Inverse(front);
        if (sockets.Sight == null)
        {
            Transform look = new GameObject(GunNodes.SightSocket).transform;
            look.SetParent(root, false);
            sockets.Sight = look;
        }
        // Look is in sight-model space, so it is converted to world space before the socket is
        // moved.
        sockets.Sight.position = sight.transform.TransformPoint(new Vector3(kind.Look.X, kind.Look.Y, kind.Look.Z));
        return sight;
    }

    /// <summary>A sight's model, built from its descriptor, mesh and textures.</summary>
    private static ImportedModel Model(string id)
    {
        // Parse returns null on failure and reports why through failure, which goes into the
        // exception text.
        ImportedModelDescriptor descriptor = ImportedModelDescriptor.Parse(GunSights.Text(typeof(Sights).Assembly,
            "ForgeVisual.Sights." + id + ".model.json"), out ImportedModelFailure failure)
            ?? throw new InvalidDataException("ForgeVisual's sight " + id + " has a bad descriptor: " + failure + ".");
        List<byte[]> textures = new();
        for (int i = 0; i < descriptor.Textures.Count; i++)
        {
            // Texture files are named by index, e.g. the third texture of sight id is id.t2.png.
            textures.Add(Bytes(id + ".t" + i + ".png", descriptor.Textures[i].Sha256));
        }
        return Built.Create(descriptor, Bytes(id + ".forgemesh", descriptor.MeshSha256), textures).Model;
    }

    /// <summary>An embedded sight file, checked against its expected SHA-256.</summary>
    private static byte[] Bytes(string file, string sha256)
    {
        using Stream stream = typeof(Sights).Assembly.GetManifestResourceStream("ForgeVisual.Sights." + file)
            ?? throw new InvalidDataException("ForgeVisual is built without its sight file " + file + ".");
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        // ToHexString gives uppercase, so the comparison ignores case to accept lowercase hashes
        // in descriptors.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ForgeVisual's sight file " + file + " is not the one its descriptor names (SHA-256 "
                + sha256.Substring(0, 8) + ").");
        }
        return bytes;
    }
}
