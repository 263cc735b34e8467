/*
 * Drapes a disc or a rectangular band over the physics world around a point, as one dynamic mesh.
 * Lay or LayStrip first sets each spoke's direction and ring spacing. Build then casts rays
 * outward ring by ring along every spoke and records each sample's height, its light, whether it
 * is still visible, and where a wall or step cuts the spoke. FillShadows reopens short hidden runs
 * along a ring, and Write turns the samples into vertices held in fixed slots per spoke. Stitch
 * joins neighbouring spokes with triangles through Zip, and the arrays are then copied into Il2Cpp
 * buffers and assigned to Mesh, with every vertex relative to the centre passed in.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

// A flat disc laid over the surfaces around a point.
//
// The disc's edge runs along whatever surface each ray meets: where the
// top steps up onto a higher one, down onto a lower one, or meets a wall,
// the edge stops two centimetres short of the face.
internal sealed class GroundLay
{
    /// <summary>
    /// Height above the current level at which horizontal rays look for walls; Fill's linecasts run
    /// at this height too.
    /// </summary>
    private const float WallCheck = 0.5f;
    /// <summary>
    /// Smallest height change between two samples that counts as a step rather than a slope.
    /// </summary>
    private const float RiserMin = 0.06f;
    /// <summary>
    /// Once a spoke is hidden behind a wall, a sample follows the floor only while the floor moves
    /// by no more than this.
    /// </summary>
    private const float HiddenFollow = 0.2f;
    /// <summary>
    /// A hit whose normal has a y below this counts as a wall or step face, not as floor.
    /// </summary>
    private const float Walkable = 0.5f;
    /// <summary>
    /// Vertices sit this far above the sampled surface.
    /// </summary>
    private const float Lift = 0.03f;
    private const float Inset = 0.02f;
    /// <summary>
    /// Light values kept per sample and written to the colour's alpha: SideLight once the spoke has
    /// crossed steps, VoidLight where no floor was found.
    /// </summary>
    private const float SideLight = 0.6f;
    private const float VoidLight = 0.5f;
    /// <summary>
    /// Longest chord chain, in metres, of a hidden run on one ring that FillShadows tries to
    /// reopen.
    /// </summary>
    private const float ShadowRun = 3f;
    /// <summary>
    /// Zip drops triangles whose normal's y is below this fraction of the normal's length. At 0.5
    /// that removes faces tilted more than 60 degrees; at 0.85, used when whole spokes are zipped,
    /// it removes those past about 32 degrees.
    /// </summary>
    private const float Steep = 0.5f;
    private const float SteepAcross = 0.85f;

    /// <summary>
    /// What the segment of a spoke between ring k-1 and ring k holds: nothing, a step edge, or a
    /// wall that closes the spoke.
    /// </summary>
    private const byte Flat = 0, Riser = 1, Wall = 2;

    /// <summary>
    /// _slots is the vertex capacity of each spoke; three per ring covers a ring vertex plus an
    /// edge pair.
    /// </summary>
    private readonly int _spokes, _rings, _slots;
    /// <summary>
    /// _radius, _right and _forward set the frame that Put uses for UVs; Disc resets the axes to
    /// world x and z.
    /// </summary>
    private float _radius = 1f;
    private UnityEngine.Vector3 _right = UnityEngine.Vector3.right;
    private UnityEngine.Vector3 _forward = UnityEngine.Vector3.forward;
    /// <summary>
    /// Per spoke: the unit horizontal direction and the distance between its rings.
    /// </summary>
    private readonly Vector3[] _direction;
    private readonly float[] _spacing;
    /// <summary>
    /// Per sample, indexed spoke * (rings + 1) + ring, with ring 0 at the centre: height relative
    /// to the centre, light, and whether the sample is still visible.
    /// </summary>
    private readonly float[] _height, _light;
    private readonly bool[] _open;
    /// <summary>
    /// Per segment, indexed spoke * rings + ring - 1: its kind and, for segments that are not flat,
    /// the radius at which the cut lies.
    /// </summary>
    private readonly byte[] _kind;
    /// <summary>
    /// _distance is per vertex: its radius measured in rings (r / spacing), which Zip uses to order
    /// vertices taken from two spokes.
    /// </summary>
    private readonly float[] _edge, _distance;
    /// <summary>
    /// Per spoke: the slots written and the edge count; _edgeAt, indexed spoke * rings + edge
    /// number, holds the slot of each edge's first vertex.
    /// </summary>
    private readonly int[] _used, _edges, _edgeAt;

    // mesh data held as managed arrays
    private readonly Vector3[] Vertices;
    private readonly Vector2[] Uvs, Drapes;
    private readonly Color32[] Colours;
    private readonly int[] Triangles;

    // mesh data held by Il2Cpp, copied in only when rebuilt.
    private readonly Il2CppStructArray<Vector3> _vertices;
    private readonly Il2CppStructArray<Vector2> _uvs, _drapes;
    private readonly Il2CppStructArray<Color32> _colours;
    private readonly Il2CppStructArray<int> _triangles;

    internal readonly Mesh Mesh;
    internal bool InUse;

    internal int Spokes { get => _spokes; }
    internal int Rings { get => _rings; }


    /// <summary>
    /// Sizes every buffer once for a fixed spoke and ring count, and later lays reuse them. The
    /// vertex count is the centre, plus _slots per spoke, plus one spare per spoke for Stitch's
    /// join vertex: 48 spokes and 7 rings give 1 + 48 * 21 + 48 = 1057.
    /// </summary>
    internal GroundLay(string name, int spokes, int rings)
    {
        _spokes = spokes;
        _rings = rings;
        _slots = rings * 3;

        _direction = new Vector3[spokes];
        _spacing = new float[spokes];
        Disc(1f);

        _height = new float[spokes * (rings + 1)];
        _light = new float[spokes * (rings + 1)];
        _open = new bool[spokes * (rings + 1)];
        _kind = new byte[spokes * rings];
        _edge = new float[spokes * rings];
        _distance = new float[1 + spokes * _slots + spokes];
        _used = new int[spokes];
        _edges = new int[spokes];
        _edgeAt = new int[spokes * rings];

        int n = 1 + spokes * _slots + spokes;

        Vertices = new Vector3[n];
        Uvs = new Vector2[n];
        Drapes = new Vector2[n];
        Colours = new Color32[n];

        // Capacity is 3 + 2 * _slots + 2 * rings triangles per spoke, at three indices each.
        Triangles = new int[spokes * 3 * (3 + 2 * _slots + 2 * rings)];

        _vertices = new Il2CppStructArray<Vector3>(n);
        _uvs = new Il2CppStructArray<Vector2>(n);
        _drapes = new Il2CppStructArray<Vector2>(n);
        _colours = new Il2CppStructArray<Color32>(n);
        _triangles = new Il2CppStructArray<int>(Triangles.Length);

        Mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };

        // The mesh is rewritten on every lay, so it is marked as dynamic.
        Mesh.MarkDynamic();
    }

    /// <summary>
    /// Lays a circular disc. Radius only scales the UVs, extent is how far each spoke reaches, and
    /// both are held to at least 0.05.
    /// </summary>
    internal void Lay(Vector3 centre, float radius, float extent)
    {
        _radius = Math.Max(0.05f, radius);
        Disc(Math.Max(0.05f, extent));
        Build(centre);
    }

    // A band along an axis, laid from the point's own floor.
    internal void LayStrip(Vector3 centre, Vector3 forward, float halfWidth,
                           float halfLength, float margin)
    {
        _radius = Math.Max(0.05f, halfWidth);
        // Forward is flattened onto the ground plane; a nearly vertical axis leaves too little to
        // normalise, so world forward is used instead.
        _forward = new Vector3(forward.x, 0f, forward.z).normalized;

        if (_forward.sqrMagnitude < 0.5f)
        {
            _forward = UnityEngine.Vector3.forward;
        }

        // Forward turned a quarter turn about the vertical axis: forward (0,0,1) gives right
        // (1,0,0), which matches Disc's axes.
        _right = new Vector3(_forward.z, 0f, -_forward.x);

        // Four sides: the samples are spread around that perimeter, so a
        // spoke is not a fixed angle about some centre.
        float halfDepth = _radius + margin;
        // Half the spokes are shared between one long side and one short side in proportion to
        // their lengths. With 96 spokes, half width 1, half length 3 and margin 0.26, the
        // half-extents are 1.26 and 3.26, so across = round(13.38) = 13 and along = 35.
        // Recomputing across from along keeps the two summing to half the spokes.
        float halfSpan = Math.Max(0.05f, halfLength) + margin;
        int across = Math.Max(1, (int)Math.Round(_spokes * halfDepth / (2f * (halfDepth + halfSpan))));
        int along = Math.Max(1, _spokes / 2 - across);
        across = _spokes / 2 - along;

        int s = 0;
        // The sides run from the front-right corner down the right side, across the back, up the
        // left side and along the front, turning the same way as Disc. The last side takes
        // whatever samples remain, so exactly _spokes samples are written.
        Side(ref s, halfDepth, halfSpan, halfDepth, -halfSpan, along);
        Side(ref s, halfDepth, -halfSpan, -halfDepth, -halfSpan, across);
        Side(ref s, -halfDepth, -halfSpan, -halfDepth, halfSpan, along);
        Side(ref s, -halfDepth, halfSpan, halfDepth, halfSpan, _spokes - s);

        Build(centre);
    }

    // Count samples along one side of the perimeter, from its start towards
    // its end, evenly spread over the side.
    private void Side(ref int s, float x0, float y0, float x1, float y1, int count)
    {
        // Each spoke points at a point on the perimeter, and its spacing is that point's distance
        // divided by the ring count, so the outer ring lands on the perimeter. Because t stays
        // below 1, a side's end corner is left for the next side.
        for (int i = 0; i < count; i++)
        {
            float t = (float)i / count;
            Vector3 offset = _right * (x0 + (x1 - x0) * t) + _forward * (y0 + (y1 - y0) * t);
            float distance = offset.magnitude;
            _direction[s] = offset / distance;
            _spacing[s] = distance / _rings;
            s++;
        }
    }

    // Samples around a circle, from straight ahead.
    private void Disc(float extent)
    {
        _right = UnityEngine.Vector3.right;
        _forward = UnityEngine.Vector3.forward;

        // Spoke 0 points along +z and the angles grow towards +x; every spoke reaches extent at
        // its last ring.
        for (int s = 0; s < _spokes; s++)
        {
            float angle = s * Mathf.PI * 2f / _spokes;
            _direction[s] = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            _spacing[s] = extent / _rings;
        }
    }

    /// <summary>
    /// Heights are stored relative to centre.y, which is why the marker's transform is placed at
    /// the centre.
    /// </summary>
    private void Build(Vector3 centre)
    {
        int mask = Scene.WorldMask;
        int n = _rings + 1;
        // The starting floor is searched from 0.9 m above the centre down to 1.3 m below it; with
        // no hit, the disc starts at the centre's own height.
        float baseY = Physics.Raycast(centre + UnityEngine.Vector3.up * 0.9f, UnityEngine.Vector3.down,
                                      out RaycastHit floor, 2.2f, mask, QueryTriggerInteraction.Ignore)
            ? floor.point.y - centre.y
            : 0f;

        for (int s = 0; s < _spokes; s++)
        {
            Vector3 along = _direction[s];
            float spacing = _spacing[s];
            int o = s * n;
            float barFront = float.MaxValue, barRise = float.MaxValue;

            // One ray per spoke runs at wall height along the full spoke. barFront is the distance
            // to whatever it hits first, and barRise is that same distance only when the hit is
            // steep enough to count as a wall.
            if (Physics.Raycast(centre + UnityEngine.Vector3.up * (baseY + WallCheck),
                                along, out RaycastHit bar, spacing * _rings, mask,
                                QueryTriggerInteraction.Ignore))
            {
                barFront = bar.distance;
                if (bar.normal.y < Walkable) barRise = bar.distance;
            }

            // Climb one sample at a time.
            float py = baseY;
            // projected is the light carried outwards along the spoke; climbed sums the heights of
            // the steps crossed so far on this spoke.
            float projected = 1f;
            float climbed = 0f;
            bool open = true;

            _height[o] = baseY;
            _light[o] = 1f;
            _open[o] = true;

            for (int k = 1; k <= _rings; k++)
            {
                float near = spacing * (k - 1), far = spacing * k;
                // Index of the segment between ring k-1 and ring k; it is reset to Flat before
                // anything is found.
                int e = s * _rings + k - 1;
                _kind[e] = Flat;

                // A wall met on the way stops the disc where it is.
                if (open)
                {
                    float edge = -1f;
                    // level means the spoke is still within 0.25 m of the starting floor, where
                    // the shared bar ray can stand in for a ray per step.
                    bool level = Math.Abs(py - baseY) < 0.25f;

                    // On the starting level with the first wall still further
                    // out, there is nothing to stop at in this step.
                    if (!level || !(barFront > far))
                    {
                        // Example: spacing 0.4 and k = 3 give the step from 0.8 to 1.2. A wall on
                        // the bar at 1.0 is used directly; otherwise a short ray from 0.8, at the
                        // current level, looks across this one step.
                        if (level && barRise > near && barRise <= far)
                        {
                            edge = barRise;
                        }
                        else if (Physics.Raycast(centre + along * near + UnityEngine.Vector3.up * (py + WallCheck),
                                 along, out RaycastHit cliff, spacing, mask, QueryTriggerInteraction.Ignore)
                                 && cliff.normal.y < Walkable)
                        {
                            edge = near + cliff.distance;
                        }
                    }

                    if (edge >= 0f)
                    {
                        _kind[e] = Wall;
                        // The edge is pulled in by Inset but never behind the start of the step.
                        // Closing the spoke hides every later sample on it.
                        _edge[e] = Math.Max(near, edge - Inset);
                        open = false;
                    }
                }

                float next = py;

                // The floor under the outer end of the step is searched from 0.9 m above the
                // current level down to 1.3 m below it.
                bool hasFloor = Physics.Raycast(centre + along * far + UnityEngine.Vector3.up * (py + 0.9f),
                                                UnityEngine.Vector3.down, out RaycastHit step, 2.2f, mask,
                                                QueryTriggerInteraction.Ignore);

                if (hasFloor)
                {
                    next = step.point.y - centre.y;

                    // A hit far above the current level is looked through
                    // for a surface further down.
                    if (next > py + 0.5f
                        && Physics.Raycast(step.point + UnityEngine.Vector3.down * 0.05f, UnityEngine.Vector3.down,
                                           out RaycastHit lower, next - py + 1.3f, mask,
                                           QueryTriggerInteraction.Ignore))
                    {
                        next = lower.point.y - centre.y;
                    }
                }

                if (open)
                {
                    float rise = next - py;

                    // A change of floor height above RiserMin becomes a step edge only when a
                    // steep face is found; otherwise the height changes as a slope with no edge.
                    if (hasFloor && Math.Abs(rise) > RiserMin)
                    {
                        // Stop two centimetres short of the step's face.
                        float end = -1f;

                        if (rise > 0f)
                        {
                            // Going up, a low ray just above the current floor runs outwards to
                            // find the riser. Going down, a ray just above the lower floor runs
                            // back towards the centre to find the face the floor dropped from.
                            if (Physics.Raycast(centre + along * near + UnityEngine.Vector3.up * (py + 0.05f),
                                                along, out RaycastHit ahead, spacing, mask,
                                                QueryTriggerInteraction.Ignore)
                                && ahead.normal.y < Walkable)
                            {
                                end = near + ahead.distance - Inset;
                            }
                        }
                        else if (Physics.Raycast(centre + along * far + UnityEngine.Vector3.up * (next + 0.05f),
                                                 -along, out RaycastHit behind, spacing, mask,
                                                 QueryTriggerInteraction.Ignore)
                                 && behind.normal.y < Walkable)
                        {
                            end = far - behind.distance + Inset;
                        }

                        if (end >= 0f)
                        {
                            _kind[e] = Riser;
                            // Each end is Inset away from the face, on the side the step's start
                            // lies, and is then clamped into the step.
                            _edge[e] = Mathf.Clamp(end, near, far);
                            climbed += rise;
                        }
                    }

                    // Example: a step up of 0.2 followed by a step down of 0.2 brings climbed back
                    // to 0 and the light back to 1. Samples hidden behind a wall keep the last
                    // open value.
                    projected = !hasFloor ? VoidLight : Math.Abs(climbed) > RiserMin ? SideLight : 1f;
                }
                else if (!hasFloor || Math.Abs(next - py) > HiddenFollow)
                {
                    // Behind a wall the disc keeps its level unless there is
                    // a surface close beneath it.
                    next = py;
                }

                py = next;
                _height[o + k] = py;
                _light[o + k] = projected;
                _open[o + k] = open;
            }
        }

        // Order matters here: FillShadows needs every spoke's samples, Write needs the final open
        // flags, and Stitch reads the counts and slots that Write leaves behind.
        FillShadows(centre, n, mask);

        Write(baseY, n);
        Stitch();

        // Every vertex is rewritten, so there is nothing left in the
        // buffer that is not ours.
        for (int i = 0; i < Vertices.Length; i++)
        {
            _vertices[i] = Vertices[i];
            _uvs[i] = Uvs[i];
            _drapes[i] = Drapes[i];
            _colours[i] = Colours[i];
        }

        for (int i = 0; i < Triangles.Length; i++)
        {
            _triangles[i] = Triangles[i];
        }

        Mesh.vertices = _vertices;
        Mesh.uv = _uvs;
        Mesh.uv2 = _drapes;
        Mesh.colors32 = _colours;
        Mesh.triangles = _triangles;
        Mesh.RecalculateBounds();
    }

    // A short run of hidden samples between open ones on the same ring is
    // opened again where nothing stands between them.
    private void FillShadows(Vector3 centre, int samples, int mask)
    {
        for (int k = 1; k <= _rings; k++)
        {
            // Scanning starts just after the first open spoke on this ring, so a hidden run never
            // wraps past the start. A ring with no open sample is left alone.
            int free = -1;

            for (int s = 0; s < _spokes && free < 0; s++)
            {
                if (_open[s * samples + k])
                {
                    free = s;
                }
            }

            if (free < 0)
            {
                continue;
            }

            int s0 = 1;

            while (s0 < _spokes)
            {
                if (_open[(free + s0) % _spokes * samples + k])
                {
                    s0++;
                    continue;
                }

                int gap = 0;

                // The gap stops before it comes back round to free, which is open, so s0 + gap
                // always names an open spoke or free itself.
                while (s0 + gap < _spokes && !_open[(free + s0 + gap) % _spokes * samples + k])
                {
                    gap++;
                }

                // Run measures the chord chain from the open sample before the gap to the gap's
                // last hidden sample. If it is within ShadowRun, the gap is filled from both ends:
                // forwards from the open sample before it and backwards from the open sample after
                // it.
                if (Run(k, (free + s0 - 1) % _spokes, gap) <= ShadowRun)
                {
                    Fill(centre, samples, mask, k, (free + s0 - 1) % _spokes, gap, 1);
                    Fill(centre, samples, mask, k, (free + s0 + gap) % _spokes, gap, -1);
                }

                s0 += gap;
            }
        }
    }

    /// <summary>
    /// A sample's horizontal offset from the centre, ignoring height.
    /// </summary>
    private Vector3 Spot(int s, int k)
    {
        return _direction[s] * (_spacing[s] * k);
    }

    /// <summary>
    /// Sum of the straight steps between neighbouring spokes on ring k, wrapping past the last
    /// spoke.
    /// </summary>
    private float Run(int k, int from, int steps)
    {
        float length = 0f;

        for (int j = 0; j < steps; j++)
        {
            length += (Spot((from + j + 1) % _spokes, k) - Spot((from + j) % _spokes, k)).magnitude;
        }

        return length;
    }

    /// <summary>
    /// Walks up to count spokes in direction way (+1 or -1) from an open sample, opening each
    /// hidden sample and copying its neighbour's light. It stops at the first sample already open,
    /// at a height jump of more than 0.5 m from the previous sample, or where a linecast at wall
    /// height hits something; each sample it opens becomes the next point of comparison.
    /// </summary>
    private void Fill(Vector3 centre, int samples, int mask, int k, int from, int count, int way)
    {
        for (int i = 1; i <= count; i++)
        {
            int s = (from + way) % _spokes;
            // C#'s % keeps the sign of its left operand, so stepping back from spoke 0 gives -1,
            // which is wrapped to the last spoke.
            if (s < 0) s += _spokes;

            int o = s * samples + k;

            if (_open[o])
            {
                return;
            }

            // Stop at a change of level.
            float level = _height[from * samples + k];

            if (Math.Abs(_height[o] - level) > 0.5f)
            {
                return;
            }

            // Stop where something stands between the two samples.
            var hand = UnityEngine.Vector3.up * (level + WallCheck);

            if (Physics.Linecast(centre + Spot(from, k) + hand, centre + Spot(s, k) + hand,
                                 mask, QueryTriggerInteraction.Ignore))
            {
                return;
            }

            _open[o] = true;
            _light[o] = _light[from * samples + k];
            from = s;
        }
    }

    private void Write(float baseY, int samples)
    {
        // Vertex 0 is the centre, shared by every spoke's fan triangle.
        Vertices[0] = new Vector3(0f, baseY + Lift, 0f);
        Uvs[0] = Vector2.zero;
        Drapes[0] = Vector2.zero;
        Colours[0] = new Color32(255, 255, 255, 255);

        for (int s = 0; s < _spokes; s++)
        {
            int slot = 0;
            _edges[s] = 0;

            for (int k = 1; k <= _rings; k++)
            {
                // o and i are the sample indices of ring k-1 and ring k, and e is the segment
                // between them.
                int o = s * samples + k - 1;
                int i = o + 1;
                int e = s * _rings + k - 1;
                if (_kind[e] != Flat)
                {
                    // The slot of this edge's first vertex is recorded so that Stitch can match
                    // edges across spokes.
                    _edgeAt[s * _rings + _edges[s]++] = slot;
                    if (_kind[e] == Riser)
                    {
                        // A riser gets two vertices at the same radius, one at each level. Both
                        // carry the step's height in the drape: the lower as (0, low) and the
                        // upper as (low, low).
                        float low = Math.Abs(_height[i] - _height[o]);
                        Put(s, slot++, _edge[e], _height[o], _light[o], _open[o], 0f, low);
                        Put(s, slot++, _edge[e], _height[i], _light[i], _open[i], low, low);
                    }
                    else
                    {
                        // A wall's end gets a pair of vertices too, the
                        // second one hidden.
                        Put(s, slot++, _edge[e], _height[o], _light[o], _open[o], 0f, 0f);
                        Put(s, slot++, _edge[e], _height[o], _light[o], false, 0f, 0f);
                    }
                }

                // Then comes the ring sample itself. Each ring adds one to three vertices, so a
                // spoke never goes past _slots.
                Put(s, slot++, _spacing[s] * k, _height[i], _light[i], _open[i], 0f, 0f);
            }

            // Stitch takes _used as the length of this spoke's run of vertices.
            _used[s] = slot;

            // A spare corner per spoke, reset to the centre.
            int end = 1 + _spokes * _slots + s;
            Vertices[end] = Vertices[0];
            Uvs[end] = Vector2.zero;
            Drapes[end] = Vector2.zero;
            // Spare and unused vertices collapse onto the centre with green and alpha at zero, the
            // same encoding Put uses for a hidden, unlit sample.
            Colours[end] = new Color32(255, 0, 255, 0);
            _distance[end] = 0f;

            for (; slot < _slots; slot++)
            {
                int index = 1 + s * _slots + slot;
                Vertices[index] = Vertices[0];
                Uvs[index] = Vector2.zero;
                Drapes[index] = Vector2.zero;
                Colours[index] = new Color32(255, 0, 255, 0);
                _distance[index] = 0f;
            }
        }
    }

    /// <summary>
    /// Writes one vertex in the spoke's slot range at radius r along the spoke. UVs are in the
    /// marker's frame, so with radius 2 a vertex 2.52 m straight ahead gets (0, 1.26).
    /// </summary>
    private void Put(int spoke, int slot, float r, float y, float light, bool open, float up, float drop)
    {
        int index = 1 + spoke * _slots + slot;
        Vector3 xz = _direction[spoke] * r;

        Vertices[index] = new Vector3(xz.x, y + Lift, xz.z);

        // Position in the marker's own frame, scaled by its radius.
        Uvs[index] = new Vector2(UnityEngine.Vector3.Dot(xz, _right) / _radius,
                                 UnityEngine.Vector3.Dot(xz, _forward) / _radius);

        // How tall a step the edge here rises and falls.
        Drapes[index] = new Vector2(up, drop);
        // Red and blue are fixed at 255, green holds open as 255 or 0, and alpha holds the light,
        // so a light of 0.6 becomes 153.
        Colours[index] = new Color32(255, open ? (byte)255 : (byte)0,
                                     255, (byte)Math.Round(light * 255f));
        // Example: with spacing 0.4, an edge at r = 0.9 gets 2.25, which places it between ring 2
        // and ring 3 when Zip compares two spokes.
        _distance[index] = r / _spacing[spoke];
    }

    private void Stitch()
    {
        int t = 0;

        for (int s = 0; s < _spokes; s++)
        {
            // Each spoke is joined to the next one, and the last is joined to spoke 0.
            int s1 = (s + 1) % _spokes;
            int baseA = 1 + s * _slots, baseB = 1 + s1 * _slots;

            // Every spoke opens on the centre vertex.
            Triangles[t++] = 0;
            Triangles[t++] = baseA;
            Triangles[t++] = baseB;

            int a, b;
            // a is whichever of the pair has more edges and b the other, so matching always walks
            // b's edge list.
            if (_edges[s] >= _edges[s1])
            {
                a = s;
                b = s1;
            }
            else
            {
                a = s1;
                b = s;
            }
            int ai = 1 + a * _slots, bi = 1 + b * _slots;
            int aLast = ai + _used[a] - 1, bLast = bi + _used[b] - 1;

            // Spokes whose edge counts differ by more than one are zipped
            // whole rather than edge by edge.
            if (_edges[a] - _edges[b] > 1)
            {
                t = Zip(t, ai, aLast, bi, bLast, SteepAcross);
                continue;
            }

            int a0 = ai, b0 = bi;

            // Edge by edge, up to the narrower spoke's edge count.
            for (int k = 0; k < _edges[b]; k++)
            {
                // aq and bq are the first vertices of the k-th edge on each side. Zip fills from
                // the previous edge, or the start of the spoke, up to them, and then two triangles
                // join the two edge pairs.
                int aq = ai + _edgeAt[a * _rings + k], bq = bi + _edgeAt[b * _rings + k];

                if (aq > a0 || bq > b0)
                {
                    t = Zip(t, a0, aq, b0, bq, Steep);
                }

                Triangles[t++] = aq;
                Triangles[t++] = aq + 1;
                Triangles[t++] = bq;
                Triangles[t++] = bq;
                Triangles[t++] = aq + 1;
                Triangles[t++] = bq + 1;

                // The next run starts at each edge's second vertex.
                a0 = aq + 1;
                b0 = bq + 1;
            }

            // The wider spoke has one edge more; it finishes on the
            // narrower side's last sample.
            if (_edges[a] == _edges[b] + 1)
            {
                int aq = ai + _edgeAt[a * _rings + _edges[b]];

                int join = 1 + _spokes * _slots + s;
                // The spare vertex takes b's last position, with the height, drape and colour of
                // a's upper edge vertex, so that a's extra edge closes against a point at b's
                // outer end.
                Vertices[join] = new Vector3(Vertices[bLast].x, Vertices[aq + 1].y, Vertices[bLast].z);
                Uvs[join] = Uvs[bLast];
                Drapes[join] = Drapes[aq + 1];
                Colours[join] = Colours[aq + 1];
                _distance[join] = _distance[bLast];

                if (aq > a0 || bLast > b0)
                {
                    t = Zip(t, a0, aq, b0, bLast, Steep);
                }

                Triangles[t++] = aq;
                Triangles[t++] = aq + 1;
                Triangles[t++] = bLast;
                Triangles[t++] = bLast;
                Triangles[t++] = aq + 1;
                Triangles[t++] = join;

                // The rest of a's spoke is fanned onto the join vertex alone; with lastB equal to
                // b, Zip steps only a.
                t = Zip(t, aq + 1, aLast, join, join, Steep);
                continue;
            }

            // When the edge counts are equal, the remaining runs are zipped out to the last used
            // slot.
            t = Zip(t, a0, aLast, b0, bLast, Steep);
        }

        // Nothing is left behind between rebuilds at a different size.
        while (t < Triangles.Length) Triangles[t++] = 0;
    }

    // Strings triangles between two runs of vertices, always stepping the
    // side whose next sample is nearer. Triangles steeper than the given
    // limit are left out.
    private int Zip(int t, int a, int lastA, int b, int lastB, float steep)
    {
        while (a < lastA || b < lastB)
        {
            int step; // pick whichever side's next sample is nearer
            // Example: if a's next vertex is at 2.25 and b's is at 3.0, a is stepped; once one run
            // is used up, only the other side moves.
            if (b >= lastB || (a < lastA && _distance[a + 1] <= _distance[b + 1]))
            {
                step = ++a;
            }
            else
            {
                step = ++b;
            }

            // The new triangle joins the previous vertex on the stepped side, the current vertex
            // on the other side, and the new vertex.
            int bridged = step == a ? a - 1 : a, opposite = step == b ? b - 1 : b;
            Vector3 normal = UnityEngine.Vector3.Cross(Vertices[opposite] - Vertices[bridged], Vertices[step] - Vertices[bridged]);

            // A triangle is kept unless the size of its normal's y falls below steep times the
            // normal's length.
            if (!(Math.Abs(normal.y) < steep * normal.magnitude))
            {
                Triangles[t++] = bridged;
                Triangles[t++] = opposite;
                Triangles[t++] = step;
            }
        }

        return t;
    }
}
