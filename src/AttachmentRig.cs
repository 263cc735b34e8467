using System;
using System.Collections.Generic;
using System.Numerics;

namespace ForgeVisual
{
    /// <summary>
    /// One worn part: the model bone's name, the body bone it rides on, whether it is fitted at
    /// all, and which body measure sizes it.
    /// </summary>
    public readonly struct WearBone
    {
        public WearBone(string model, BodyBone body, bool worn = true, BodyMeasure scale = BodyMeasure.ShoulderSpan)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            Body = body;
            Worn = worn;
            Scale = scale;
        }

        public string Model { get; }
        public BodyBone Body { get; }
        public bool Worn { get; }
        public BodyMeasure Scale { get; }
    }

    public readonly struct PoseLink
    {
        /// <summary>
        /// Toward and From are indices into the same link list, -1 for none; at most one of them
        /// may be set, which Validate checks.
        /// </summary>
        public PoseLink(string model, BodyBone body, int toward = -1, int from = -1, BodyBone? bodyAlt = null,
                        BodyBone? towardBody = null, BodyBone? towardBodyAlt = null)
        {
            Model = model ?? throw new ArgumentNullException(nameof(model));
            Body = body;
            Toward = toward;
            From = from;
            BodyAlt = bodyAlt;
            TowardBody = towardBody;
            TowardBodyAlt = towardBodyAlt;
        }

        public string Model { get; }
        public BodyBone Body { get; }
        public BodyBone? BodyAlt { get; }
        public int Toward { get; }
        public int From { get; }
        public BodyBone? TowardBody { get; }
        public BodyBone? TowardBodyAlt { get; }
    }

    public readonly struct PoseReach
    {
        /// <summary>
        /// Four indices into the link list; ValidateReach requires each to lie in range and Upper,
        /// Lower and End to differ.
        /// </summary>
        public PoseReach(int upper, int lower, int end, int anchor)
        {
            Upper = upper;
            Lower = lower;
            End = end;
            Anchor = anchor;
        }

        public int Upper { get; }
        public int Lower { get; }
        public int End { get; }
        public int Anchor { get; }
    }

    internal readonly struct RestPose
    {
        internal RestPose(Vector3 position, Quaternion rotation, float scale = 1f)
        {
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }

        internal Vector3 Position { get; }
        internal Quaternion Rotation { get; }
        internal float Scale { get; }
    }

    internal struct Weights4
    {
        internal int I0 { get; set; }
        internal int I1 { get; set; }
        internal int I2 { get; set; }
        internal int I3 { get; set; }
        internal float W0 { get; set; }
        internal float W1 { get; set; }
        internal float W2 { get; set; }
        internal float W3 { get; set; }
    }

    internal static class BodyMath
    {
        internal static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // A zero forward has no direction, so identity stands in rather than a normalised NaN.
            if (forward.LengthSquared() < 1e-12f)
                return Quaternion.Identity;
            Vector3 f = Vector3.Normalize(forward);
            Vector3 r = Vector3.Cross(up, f);
            // Up parallel to forward leaves no right axis; a world axis far from forward replaces
            // it.
            if (r.LengthSquared() < 1e-12f)
                r = Vector3.Cross(Math.Abs(f.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX, f);
            r = Vector3.Normalize(r);
            Vector3 u = Vector3.Cross(f, r);
            return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                r.X, r.Y, r.Z, 0,
                u.X, u.Y, u.Z, 0,
                f.X, f.Y, f.Z, 0,
                0, 0, 0, 1)));
        }

        /// <summary>The smallest rotation carrying one direction onto another, antiparallel cases included.</summary>
        internal static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            if (from.LengthSquared() < 1e-12f || to.LengthSquared() < 1e-12f)
                return Quaternion.Identity;
            Vector3 a = Vector3.Normalize(from);
            Vector3 b = Vector3.Normalize(to);
            float d = Vector3.Dot(a, b);
            // Near-parallel vectors would make the half-way quaternion below nearly its own
            // identity anyway; returning early avoids normalising noise.
            if (d >= 0.999999f)
                return Quaternion.Identity;
            // Antiparallel vectors have no unique axis, so any axis perpendicular to a is turned
            // half a circle; UnitX fails when a lies along X, hence the UnitY retry.
            if (d <= -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.UnitX, a);
                if (axis.LengthSquared() < 1e-06f)
                    axis = Vector3.Cross(Vector3.UnitY, a);
                return Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.PI);
            }
            // Half-way construction: (a×b, 1+a·b) normalised is the rotation by the angle between
            // them, e.g. UnitX to UnitY gives 90° about Z.
            return Quaternion.Normalize(new Quaternion(Vector3.Cross(a, b), 1f + d));
        }

        internal static Vector3 Rotate(Quaternion q, Vector3 v) => Vector3.Transform(v, q);

        /// <summary>A rest-pose frame built from three named body points: +Z to the right shoulder, +X out of the chest.</summary>
        internal static Quaternion SkeletonFrame(Vector3 leftArm, Vector3 rightArm, Vector3 hips)
        {
            Vector3 right = Vector3.Normalize(rightArm - leftArm);
            Vector3 chest = (leftArm + rightArm) * 0.5f - hips;
            Vector3 forward = Vector3.Normalize(Vector3.Cross(right, chest));
            // The chest vector is rebuilt perpendicular to forward and right so the frame stays
            // orthonormal even when the hips sit off the shoulder line.
            chest = Vector3.Cross(forward, right);
            return LookRotation(forward, chest);
        }

        /// <summary>A rest-pose frame for one bone, its own mechanical axis first; used where the chain's own root is the wrong anchor.</summary>
        internal static Quaternion BoneFrame(Vector3 along)
        {
            if (along.LengthSquared() < 1e-08f)
                return Quaternion.Identity;
            along = Vector3.Normalize(along);
            // The up hint switches to Y when the bone runs within about 37° of Z, so the cross
            // product in LookRotation never collapses.
            return LookRotation(along, Math.Abs(Vector3.Dot(along, Vector3.UnitZ)) > 0.8f
                ? Vector3.UnitY : Vector3.UnitZ);
        }
    }

    /// <summary>
    /// What the rig worn on a character's bones must become, on the game's bones: each bone turned by the difference
    /// between the two skeletons, sized by the difference between the bodies. Everything is in the bodies' own
    /// terms first, because the mod's models arrive in their own coordinates and may stand taller than the body.
    /// </summary>
    internal static class WearSolver
    {
        /// <summary>
        /// A child is never invented from a sibling: a bone with more than one child is given none.
        /// </summary>
        internal static int[] Children(int[] parents)
        {
            // -1 means no single child; -2 marks a second child seen and is turned back into -1
            // below.
            var child = new int[parents.Length];
            for (int i = 0; i < child.Length; i++)
                child[i] = -1;
            for (int i = 0; i < parents.Length; i++)
            {
                int p = parents[i];
                if (p >= 0)
                    child[p] = child[p] == -1 ? i : -2;
            }
            for (int i = 0; i < child.Length; i++)
                if (child[i] == -2)
                    child[i] = -1;
            return child;
        }

        /// <returns>Why there is nothing to wear with, null on success.</returns>
        internal static string? Solve(IReadOnlyList<WearBone> bones, int[] parents, RestPose[] model, RestPose?[] game,
                                     out Quaternion[] offset, out float[] scale)
        {
            int n = bones.Count;
            offset = new Quaternion[n];
            scale = new float[n];
            for (int i = 0; i < n; i++)
            {
                offset[i] = Quaternion.Identity;
                scale[i] = 1f;
            }

            int la = IndexOf(bones, BodyBone.LeftUpperArm);
            int ra = IndexOf(bones, BodyBone.RightUpperArm);
            int hips = IndexOf(bones, BodyBone.Hips);
            // These three bones build both skeleton frames; without them no frame or body scale
            // can be taken.
            if (la < 0 || ra < 0 || hips < 0 || !game[la].HasValue || !game[ra].HasValue || !game[hips].HasValue)
                return "the bones must list LeftUpperArm, RightUpperArm and Hips, each on the game's body, to match the skeletons";

            Quaternion modelFrame = BodyMath.SkeletonFrame(model[la].Position, model[ra].Position, model[hips].Position);
            Quaternion gameFrame = BodyMath.SkeletonFrame(game[la].Value.Position, game[ra].Value.Position, game[hips].Value.Position);
            // Turns anything in the model's skeleton frame into the game's, e.g. a model facing +Z
            // onto a game facing +X.
            Quaternion change = gameFrame * Quaternion.Inverse(modelFrame);

            float span = (game[ra].Value.Position - game[la].Value.Position).Length();
            float modelSpan = (model[ra].Position - model[la].Position).Length();
            // Shoulder span ratio: a 0.4 game span over a 0.5 model span gives 0.8; the floor
            // keeps a collapsed model from dividing by zero.
            float bodyScale = span / Math.Max(0.0001f, modelSpan);

            int[] child = Children(parents);
            for (int i = 0; i < n; i++)
            {
                // Bones the game lacks or that are not worn keep identity offset and scale 1.
                if (game[i] == null || !bones[i].Worn)
                    continue;
                scale[i] = Measure(bones, model, game, bones[i].Scale, bodyScale);

                Quaternion frame = change;
                Vector3 towardModel = Vector3.Zero, towardGame = Vector3.Zero;
                // Bone direction comes from the single child when there is one, else from the
                // parent; with neither, only the frame change is used.
                if (child[i] >= 0 && game[child[i]] != null)
                {
                    towardModel = model[child[i]].Position - model[i].Position;
                    towardGame = game[child[i]].Value.Position - game[i]!.Value.Position;
                }
                else if (parents[i] >= 0 && game[parents[i]] != null)
                {
                    towardModel = model[i].Position - model[parents[i]].Position;
                    towardGame = game[i]!.Value.Position - game[parents[i]]!.Value.Position;
                }
                Quaternion wanted = change * model[i].Rotation;
                if (towardModel.LengthSquared() > 1e-8f && towardGame.LengthSquared() > 1e-8f)
                    wanted = BodyMath.FromTo(BodyMath.Rotate(change, towardModel), towardGame) * wanted;
                // Stored relative to the game bone's rest rotation, so it can be applied on top of
                // that bone at runtime.
                offset[i] = Quaternion.Inverse(game[i]!.Value.Rotation) * wanted;
            }
            return null;
        }

        internal static float Measure(IReadOnlyList<WearBone> bones, RestPose[] model, RestPose?[] game,
                                     BodyMeasure measure, float span)
        {
            switch (measure)
            {
                case BodyMeasure.LeftLeg:
                    return Chain(bones, model, game, span, BodyBone.LeftUpperLeg, BodyBone.LeftLowerLeg, BodyBone.LeftFoot);
                case BodyMeasure.RightLeg:
                    return Chain(bones, model, game, span, BodyBone.RightUpperLeg, BodyBone.RightLowerLeg, BodyBone.RightFoot);
                case BodyMeasure.LeftArm:
                    return Chain(bones, model, game, span, BodyBone.LeftUpperArm, BodyBone.LeftLowerArm, BodyBone.LeftHand);
                case BodyMeasure.RightArm:
                    return Chain(bones, model, game, span, BodyBone.RightUpperArm, BodyBone.RightLowerArm, BodyBone.RightHand);
                default:
                    return span;
            }
        }

        private static float Chain(IReadOnlyList<WearBone> bones, RestPose[] model, RestPose?[] game, float fallback,
                                  BodyBone upper, BodyBone lower, BodyBone end)
        {
            int u = IndexOf(bones, upper), l = IndexOf(bones, lower), e = IndexOf(bones, end);
            if (u < 0 || l < 0 || e < 0 || game[u] == null || game[l] == null || game[e] == null)
                return fallback;
            float modelLength = (model[l].Position - model[u].Position).Length()
                              + (model[e].Position - model[l].Position).Length();
            float gameLength = (game[l]!.Value.Position - game[u]!.Value.Position).Length()
                             + (game[e]!.Value.Position - game[l]!.Value.Position).Length();
            // Limb ratio, e.g. game 0.3+0.3 over model 0.25+0.25 gives 1.2; a degenerate model
            // limb falls back to the body span.
            return modelLength > 1e-4f ? gameLength / modelLength : fallback;
        }

        /// <remarks>
        /// The model's own size is divided out: models arrive in their own coordinates at every size, and left there
        /// every part keeps the same factor while every game bone has its own — a limb-length rig stays correct and a
        /// body-width part becomes the widest limb on the body.
        /// </remarks>
        internal static float LocalScale(float scale, float bodyScale, float modelRestScale, float gameBoneScale) =>
            scale * bodyScale * modelRestScale / (Math.Abs(gameBoneScale) > 1e-06f ? gameBoneScale : 1f);

        internal static int IndexOf(IReadOnlyList<WearBone> bones, BodyBone body)
        {
            for (int i = 0; i < bones.Count; i++)
                if (bones[i].Body == body)
                    return i;
            return -1;
        }
    }

    /// <summary>
    /// What a body has to be while a model roots itself in it: the held hand kept where it is held, the feet taken off
    /// the floor, and the arms bent by inverse kinematics.
    /// </summary>
    internal static class PoseSolver
    {
        /// <summary>Every rule is checked a second time here; configuration is allowed to contain nonsense.</summary>
        internal static string? Validate(IReadOnlyList<PoseLink> links)
        {
            if (links == null || links.Count == 0)
                return "no links";
            for (int i = 0; i < links.Count; i++)
            {
                PoseLink l = links[i];
                if (string.IsNullOrEmpty(l.Model))
                    return $"link {i} names no model bone";
                if (l.Toward >= 0 && l.From >= 0)
                    return $"link {i} ({l.Model}) has both a toward and a from";
                // Self-reference would give a zero direction and an identity frame.
                if (l.Toward == i || l.From == i)
                    return $"link {i} ({l.Model}) points at itself";
                if (l.Toward >= links.Count || l.From >= links.Count || l.Toward < -1 || l.From < -1)
                    return $"link {i} ({l.Model}) points outside the {links.Count} links";
                // Quadratic, but the first duplicate name wins the error message, which keeps the
                // order of checks stable.
                for (int k = 0; k < i; k++)
                    if (links[k].Model == l.Model)
                        return $"model bone {l.Model} is listed twice";
            }
            return null;
        }

        /// <summary>
        /// Each bone's transform worked back into the frame of the line it runs along. Read at rest, once, while the
        /// rig plays another animation this is what makes every pose layer additive: the output is the mapped rest
        /// pose with the signed angle from the body turned in, so a bone aimed at its rest direction plays unchanged.
        /// </summary>
        internal static Quaternion[] Unframe(IReadOnlyList<PoseLink> links, Vector3[] position, Quaternion[] rotation)
        {
            var frame = new Quaternion[links.Count];
            for (int i = 0; i < links.Count; i++)
            {
                PoseLink l = links[i];
                Vector3 along = l.Toward >= 0 ? position[l.Toward] - position[i]
                    : l.From >= 0 ? position[i] - position[l.From] : Vector3.Zero;
                // Rest rotation expressed in the bone's own direction frame, so Correct can
                // re-frame it along a new direction.
                frame[i] = Quaternion.Inverse(BodyMath.BoneFrame(along)) * rotation[i];
            }
            return frame;
        }

        /// <summary>
        /// With the rig off, the correction undoes its own framing and the game's pose passes through untouched.
        /// Along the body's rest direction the signed angle between a bone and the line it should follow is zero, so
        /// an animation the game plays while a rig is worn runs unchanged. Across it, the whole angle is the thing
        /// being corrected.
        /// </summary>
        internal static Quaternion[] Correct(IReadOnlyList<PoseLink> links, Vector3[] position, Quaternion[] rotation,
                                            Vector3?[] toward, Quaternion[] unframe)
        {
            var correction = new Quaternion[links.Count];
            for (int i = 0; i < links.Count; i++)
            {
                PoseLink l = links[i];
                Vector3 along = Vector3.Zero;
                if (l.Toward >= 0)
                    along = (toward[i] ?? position[l.Toward]) - position[i];
                else if (l.From >= 0)
                    along = position[i] - position[l.From];
                // Undoes the current rotation, then applies the rest rotation in the new direction
                // frame; along the rest direction this is identity.
                correction[i] = Quaternion.Inverse(rotation[i]) * BodyMath.BoneFrame(along) * unframe[i];
            }
            return correction;
        }

        /// <returns>Why the ratio cannot be taken, null on success.</returns>
        internal static string? Ratio(float modelRootHeight, float bodyRootHeight, out float ratio)
        {
            ratio = 1f;
            // Roots under 10 cm mean a broken or collapsed skeleton; the ratio would explode.
            if (bodyRootHeight < 0.1f || modelRootHeight < 0.1f)
                return $"the root (hips) stands at {bodyRootHeight:0.###} m on the body and " +
                       $"{modelRootHeight:0.###} m on the model";
            ratio = modelRootHeight / bodyRootHeight;
            return null;
        }

        internal static string? ValidateReach(IReadOnlyList<PoseReach> reaches, int count)
        {
            for (int i = 0; i < reaches.Count; i++)
            {
                PoseReach r = reaches[i];
                if (r.Upper < 0 || r.Lower < 0 || r.End < 0 || r.Anchor < 0
                    || r.Upper >= count || r.Lower >= count || r.End >= count || r.Anchor >= count)
                    return $"reach {i} points outside the {count} links";
                if (r.Upper == r.Lower || r.Lower == r.End || r.Upper == r.End)
                    return $"reach {i} needs three different links";
            }
            return null;
        }

        /// <summary>Two-bone IK: the lower bone's new end on the shoulder-to-target line, bent towards the side.</summary>
        internal static Vector3 Elbow(Vector3 root, Vector3 target, float upper, float lower, Vector3 bend,
                                     out Vector3 end)
        {
            Vector3 to = target - root;
            float d = to.Length();
            Vector3 axis = d > 1e-5f ? to / d : Vector3.UnitY;
            // The clamp keeps a real triangle: reach stays strictly between |upper−lower| and
            // upper+lower, so the elbow never folds flat or overreaches.
            float reach = Math.Clamp(d, Math.Abs(upper - lower) + 1e-4f, upper + lower - 1e-4f);
            end = root + axis * reach;
            // Only the part of the bend hint across the reach axis decides the side; a hint along
            // the axis is replaced by a world-axis perpendicular.
            Vector3 side = bend - axis * Vector3.Dot(bend, axis);
            if (side.LengthSquared() < 1e-10f)
                side = Vector3.Cross(axis,
                    Math.Abs(axis.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX);
            // The triangle's height over its base, the base being the shoulder-to-target distance the clamp left.
            float along = (upper * upper + reach * reach - lower * lower) / (2f * reach);
            // Example: upper 3, lower 4, reach 5 gives along 1.8 and height 2.4; Max guards
            // rounding below zero.
            float height = MathF.Sqrt(Math.Max(0f, upper * upper - along * along));
            return root + axis * along + Vector3.Normalize(side) * height;
        }

        internal static Vector3 Root(Vector3 modelRootRest, Vector3 bodyRoot, Vector3 bodyRootRest, float ratio) =>
            modelRootRest + (bodyRoot - bodyRootRest) * ratio;
    }

    /// <summary>
    /// What a held model's position is about, the hand held in inverse kinematics: the body turned, and its own
    /// rotation scaled into it about that hand, so the model follows the arms through the whole of their range and
    /// its own rest pose goes with it, its grip included.
    /// </summary>
    internal static class HeldPlacement
    {
        internal static Vector3 Position(Quaternion turn, Vector3 source, Vector3 bodyHand, Vector3 modelHand, float scale) =>
            modelHand + BodyMath.Rotate(turn, source - bodyHand) * scale;
    }

    internal static class MeshCut
    {
        /// <summary>
        /// A vertex is kept when the weights that were not removed make up at least half its influence, each
        /// re-spread over what is left. Keyed on the removed weight, not on "at least one bone kept", so a vertex
        /// hanging off a kept bone by a tail of a weight is not doubled.
        /// </summary>
        internal static bool[] KeepVertices(Weights4[] weights, bool[] kept)
        {
            float Kept(int index, float w) => index >= 0 && index < kept.Length && kept[index] ? w : 0f;
            var keep = new bool[weights.Length];
            for (int i = 0; i < weights.Length; i++)
            {
                Weights4 w = weights[i];
                float left = Kept(w.I0, w.W0) + Kept(w.I1, w.W1) + Kept(w.I2, w.W2) + Kept(w.I3, w.W3);
                // Example: weights 0.6 kept and 0.4 removed keeps the vertex and re-spreads 0.6 to
                // 1; 0.4 kept drops it. Bone indices outside kept count as removed.
                if (left < 0.5f)
                    continue;
                keep[i] = true;
                w.W0 = Kept(w.I0, w.W0) / left;
                w.W1 = Kept(w.I1, w.W1) / left;
                w.W2 = Kept(w.I2, w.W2) / left;
                w.W3 = Kept(w.I3, w.W3) / left;
                weights[i] = w;
            }
            return keep;
        }

        /// <summary>A triangle is kept only when all three of its vertices are.</summary>
        internal static int[] KeepTriangles(int[] triangles, bool[] keep)
        {
            var kept = new List<int>(triangles.Length / 4);
            // A trailing partial triangle is ignored; vertex indices must lie within keep.
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                if (!keep[a] || !keep[b] || !keep[c])
                    continue;
                kept.Add(a);
                kept.Add(b);
                kept.Add(c);
            }
            return kept.ToArray();
        }
    }
}
