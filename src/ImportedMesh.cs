using System;

namespace ForgeVisual;

/// <summary>An imported model mesh, read EXACTLY the way the descriptor says it is packed:
/// a 16-byte header, then position, normal and UV for every vertex (32 bytes a vertex),
/// 4 bytes for every index, and for a skinned mesh 24 bytes a vertex of influences.</summary>
public sealed class ImportedMesh
{
    public const int HeaderBytes = 16;

    /// <summary>"FMSH", little-endian.</summary>
    public const uint Magic = 0x48534D46;

    /// <summary>
    /// 0.25 is 0.5 squared, so normals below half a unit long are refused without a square root.
    /// </summary>
    private const float MinNormalSquared = 0.25f;

    private ImportedMesh(float[] positions, float[] normals, float[] uvs, int[] indices,
        int[] boneIndices, float[] boneWeights)
    {
        Positions = positions;
        Normals = normals;
        Uvs = uvs;
        Indices = indices;
        BoneIndices = boneIndices;
        BoneWeights = boneWeights;
    }

    /// <summary>Four influences a vertex, per vertex: the bone INDEX into the skeleton's bone
    /// array, and its WEIGHT. Null for an unskinned mesh. A vertex's weights sum to 1.</summary>
    public int[] BoneIndices { get; }
    public float[] BoneWeights { get; }

    public float[] Positions { get; }
    public float[] Normals { get; }
    public float[] Uvs { get; }
    public int[] Indices { get; }

    /// <summary>Reads the mesh; a descriptor with a skeleton means format 2, with four uint16
    /// bone indices then four float32 weights a vertex after the indices.</summary>
    public static ImportedMesh Read(byte[] bytes, ImportedModelDescriptor descriptor, out ImportedModelFailure failure)
    {
        failure = default;
        var count = descriptor.Vertices;
        var indexCount = descriptor.Indices;
        // 24 bytes a skinned vertex: four uint16 indices, then four float32 weights.
        var bones = descriptor.Bones?.Count ?? 0;
        var skinned = bones > 0;
        var format = skinned ? ImportedModelDescriptor.SkinnedFormat : ImportedModelDescriptor.Format;
        // Computed in long so a million vertices times 56 bytes cannot overflow. Example: 3
        // vertices and 3 indices, rigid, give 16 + 96 + 12 = 124 bytes.
        var expected = HeaderBytes + (long)count * 32 + (long)indexCount * 4 + (skinned ? (long)count * 24 : 0);
        if (bytes.Length != expected)
        {
            failure = Bad("the mesh is " + bytes.Length + " bytes, the descriptor's "
                + count + " vertices and " + indexCount + " indices make " + expected);
            return null;
        }
        // BitConverter reads in the machine's byte order, so these checks assume a little-endian
        // host.
        if (BitConverter.ToUInt32(bytes, 0) != Magic
            || BitConverter.ToUInt32(bytes, 4) != format)
        {
            failure = Bad("the mesh is not a format-" + format + " Forge mesh");
            return null;
        }
        // Casting to int turns values above int.MaxValue negative, so they fail the comparison
        // instead of matching.
        if ((int)BitConverter.ToUInt32(bytes, 8) != count
            || (int)BitConverter.ToUInt32(bytes, 12) != indexCount)
        {
            failure = Bad("the mesh header disagrees with the descriptor's counts");
            return null;
        }

        // The exact length check above guarantees every read below stays inside the array.
        var positions = new float[count * 3];
        var normals = new float[count * 3];
        var uvs = new float[count * 2];
        var offset = HeaderBytes;
        for (var i = 0; i < count; i++)
        {
            for (var j = 0; j < 3; j++)
            {
                positions[i * 3 + j] = BitConverter.ToSingle(bytes, offset);
                offset += 4;
            }
            for (var j = 0; j < 3; j++)
            {
                normals[i * 3 + j] = BitConverter.ToSingle(bytes, offset);
                offset += 4;
            }
            for (var j = 0; j < 2; j++)
            {
                uvs[i * 2 + j] = BitConverter.ToSingle(bytes, offset);
                offset += 4;
            }
            if (!float.IsFinite(positions[i * 3]) || !float.IsFinite(positions[i * 3 + 1]) || !float.IsFinite(positions[i * 3 + 2])
                || !float.IsFinite(normals[i * 3]) || !float.IsFinite(normals[i * 3 + 1]) || !float.IsFinite(normals[i * 3 + 2])
                || !float.IsFinite(uvs[i * 2]) || !float.IsFinite(uvs[i * 2 + 1]))
            {
                failure = Bad("vertex " + i + " holds a number that is not finite");
                return null;
            }
            // A normal shorter than half a unit is unusable.
            if (normals[i * 3] * normals[i * 3] + normals[i * 3 + 1] * normals[i * 3 + 1]
                + normals[i * 3 + 2] * normals[i * 3 + 2] < MinNormalSquared)
            {
                failure = Bad("vertex " + i + " has no usable normal");
                return null;
            }
        }
        var indices = new int[indexCount];
        for (var i = 0; i < indexCount; i++)
        {
            var value = BitConverter.ToUInt32(bytes, offset);
            // The uint comparison also covers values that would be negative as int.
            if (value >= count)
            {
                failure = Bad("index " + i + " is " + value + ", past the " + count + " vertices");
                return null;
            }
            indices[i] = (int)value;
            offset += 4;
        }
        if (!skinned)
            return new ImportedMesh(positions, normals, uvs, indices, null, null);

        var boneIndices = new int[count * 4];
        var boneWeights = new float[count * 4];
        for (var i = 0; i < count; i++)
        {
            for (var j = 0; j < 4; j++)
            {
                // Bone indices are uint16, so at most 65,535 would be expressible; MaxBones keeps
                // the real bound at 256.
                boneIndices[i * 4 + j] = BitConverter.ToUInt16(bytes, offset);
                if (boneIndices[i * 4 + j] >= bones)
                {
                    failure = Bad("vertex " + i + " names bone " + boneIndices[i * 4 + j]
                        + ", past the " + bones + " bones");
                    return null;
                }
                offset += 2;
            }
            var sum = 0f;
            for (var j = 0; j < 4; j++)
            {
                var w = boneWeights[i * 4 + j] = BitConverter.ToSingle(bytes, offset);
                if (!float.IsFinite(w) || w < 0f)
                {
                    failure = Bad("vertex " + i + " has a bad bone weight");
                    return null;
                }
                sum += w;
                offset += 4;
            }
            // Within 1% of 1.
            if (Math.Abs(sum - 1f) > 0.01f)
            {
                failure = Bad("vertex " + i + " has bone weights that sum to " + sum);
                return null;
            }
        }
        return new ImportedMesh(positions, normals, uvs, indices, boneIndices, boneWeights);
    }

    private static ImportedModelFailure Bad(string detail) =>
        new(ImportedModelCodes.Mesh, detail);
}
