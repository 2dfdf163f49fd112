/*
 * Finds wall spots around a set of points. Each point is dropped to the floor beneath it and
 * raised to the area's centre height, and eight horizontal rays are cast from there. Every hit
 * runs through TryWall's chain of checks: sample rays test flatness and record depths, renderer
 * bounds test visibility, and a box overlap tests the space in front. Each rejection bumps one
 * WallScanStats counter. Accepted spots go to the walls list when their collider is tagged Wall
 * and to the others list otherwise. A Pass object carries the per-scan state the helpers share.
 */
using System.Collections.Generic;
using evderix.Graffiti.Logic;
using UnityEngine;
using Vec3 = System.Numerics.Vector3;
using Vec2 = System.Numerics.Vector2;

namespace evderix.Graffiti;

internal static class GraffitiWalls
{
    const string DefaultLayer = "Default";
    const string WallTag = "Wall";

    const float FloorProbeUp = 0.5f;
    const float FloorProbeDown = 2f;
    const float FrontStart = 0.04f; // keeps the space-check box clear of the surface it was cast from
    /// <summary>
    /// This is sin 45°, so the diagonal directions below have unit length.
    /// </summary>
    const float Diagonal = 0.70710677f;

    static readonly Vector3[] Directions =
    [
        new Vector3(1f, 0f, 0f), new Vector3(Diagonal, 0f, Diagonal),
        new Vector3(0f, 0f, 1f), new Vector3(-Diagonal, 0f, Diagonal),
        new Vector3(-1f, 0f, 0f), new Vector3(-Diagonal, 0f, -Diagonal),
        new Vector3(0f, 0f, -1f), new Vector3(Diagonal, 0f, -Diagonal)
    ];

    /// <summary>
    /// Built once per Scan call; its sample offsets, mask and depth buffer are reused for every ray
    /// of that scan.
    /// </summary>
    sealed class Pass(in WallArea area, WallLookup lookup, WallScanStats stats)
    {
        public readonly WallArea Area = area;
        public readonly List<Vec2> Samples = WallProbe.Samples(area);
        /// <summary>
        /// Holds one depth per sample, in Samples order, and is overwritten for each hit, so its
        /// values only describe the hit currently being tested.
        /// </summary>
        public readonly float[] Depths = new float[WallProbe.Samples(area).Count];
        public readonly WallLookup Lookup = lookup;
        public readonly WallScanStats Stats = stats;
        public readonly int Mask = LayerMask.GetMask(DefaultLayer);
    }

    public static void Scan(WallLookup lookup, List<Vector3> points, in WallArea area,
        List<GraffitiCandidate> walls, List<GraffitiCandidate> others, WallScanStats stats)
    {
        var pass = new Pass(area, lookup, stats);

        foreach (var point in points)
        {
            // The floor ray starts 0.5 above the point and reaches 1.5 below it; with no floor
            // hit, the point's own height is used.
            var floor = FloorHeight(point, pass.Mask);
            var origin = new Vector3(point.x, floor + area.CenterHeight, point.z);

            foreach (var direction in Directions)
            {
                stats.Rays++;

                if (TryWall(origin, direction, pass, out var candidate, out var tagged))
                    (tagged ? walls : others).Add(candidate);
            }
        }
    }

    static float FloorHeight(Vector3 point, int mask)
    {
        return Physics.Raycast(point + Vector3.up * FloorProbeUp, Vector3.down,
            out var hit, FloorProbeDown, mask, QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : point.y;
    }

    static bool TryWall(Vector3 origin, Vector3 direction, Pass pass,
        out GraffitiCandidate candidate, out bool tagged)
    {
        candidate = default;
        tagged = false;
        var stats = pass.Stats;

        // Only hits between 1 and 6 away are used; nearer walls are counted as too close.
        if (!Physics.Raycast(origin, direction, out var hit, 6f,
                pass.Mask, QueryTriggerInteraction.Ignore))
        {
            stats.NoHit++;
            return false;
        }

        if (hit.distance < 1f)
        {
            stats.TooClose++;
            return false;
        }

        var normal = hit.normal;
        if (!WallProbe.IsUpright(ToNumerics(normal)))
        {
            stats.NotUpright++;
            return false;
        }
        if (hit.rigidbody != null)
        {
            stats.NotFixed++;
            return false;
        }
        if (pass.Lookup.IsExcluded(hit.collider))
        {
            stats.Excluded++;
            return false;
        }

        // Builds a frame on the wall: forward points into it, right runs horizontally along it,
        // and up lies in its plane. IsUpright has already kept the normal near horizontal, so the
        // cross product with world up isn't degenerate.
        var forward = -normal;
        var right = Vector3.Cross(Vector3.up, forward).normalized;
        var up = Vector3.Cross(forward, right);

        if (!SamplesAreGood(hit.point, normal, right, up, pass))
            return false;

        // If the front hangs out in front of where the rays hit, the quad floats and the
        // support test wouldn't know, since the normal cast can't see it.
        var layerOrigin = hit.point + normal * WallProbe.Protrusion(pass.Depths);
        if (!pass.Lookup.IsVisibleAt(hit.collider, layerOrigin))
        {
            stats.NotVisible++;
            return false;
        }

        if (!FrontIsClear(hit.point, forward, normal, pass))
        {
            stats.Blocked++;
            return false;
        }

        candidate = new GraffitiCandidate(ToNumerics(layerOrigin), ToNumerics(normal));
        // Only the first hit collider's tag picks the output list; sample rays may land on other
        // colliders.
        tagged = hit.collider.CompareTag(WallTag);
        return true;
    }

    static bool SamplesAreGood(Vector3 center, Vector3 normal, Vector3 right, Vector3 up, Pass pass)
    {
        var stats = pass.Stats;
        // 0.50 per sample, so a real wall probably still passes
        const float reach = 0.53f;

        for (var i = 0; i < pass.Samples.Count; i++)
        {
            var s = pass.Samples[i];
            // Each sample ray starts 0.5 in front of the hit plane at its grid offset. With a
            // reach of 0.53, it can find surfaces up to 3 cm behind that plane.
            var from = center + right * s.X + up * s.Y + normal * 0.5f;
            float depth = float.NaN;

            if (Physics.Raycast(from, -normal, out var sample, reach, pass.Mask, QueryTriggerInteraction.Ignore))
            {
                // A surface on a rigidbody, or one turned more than about 11.5° away from the hit
                // normal (dot below 0.98), fails as not flat.
                if (sample.rigidbody != null || Vector3.Dot(sample.normal, normal) < 0.98f)
                {
                    stats.NotFlat++;
                    return false;
                }
                // Positive depth means behind the hit plane and negative means in front of it: a
                // hit at distance 0.48 gives -0.02, 2 cm proud.
                depth = sample.distance - 0.5f;
            }

            // A missed ray leaves depth as NaN, which DepthOk rejects, so the checks below always
            // have a real sample hit.
            if (!WallProbe.DepthOk(depth))
            {
                stats.NotFlat++;
                return false;
            }
            if (pass.Lookup.IsExcluded(sample.collider))
            {
                stats.Excluded++;
                return false;
            }
            if (!pass.Lookup.IsVisibleAt(sample.collider, sample.point))
            {
                stats.NotVisible++;
                return false;
            }

            pass.Depths[i] = depth;
        }

        return true;
    }

    static bool FrontIsClear(Vector3 center, Vector3 forward, Vector3 normal, Pass pass)
    {
        var area = pass.Area;
        const float thickness = 0.46f;
        // The box spans from 0.04 to 0.50 in front of the hit point, covers the area's full half
        // width and height, and is turned to face the wall.
        var origin = center + normal * (FrontStart + thickness / 2);
        var half = new Vector3(area.HalfWidth, area.HalfHeight, thickness / 2);
        var orientation = Quaternion.LookRotation(forward, Vector3.up);

        foreach (var collider in Physics.OverlapBox(origin, half, orientation,
                     pass.Mask, QueryTriggerInteraction.Ignore))
        {
            // A collider with a rigidbody is movable and doesn't block; any collider without one
            // does.
            if (collider.attachedRigidbody == null)
                return false;
        }

        return true;
    }

    static Vec3 ToNumerics(Vector3 v)
    {
        return new Vec3(v.x, v.y, v.z);
    }

    [System.Diagnostics.Conditional("DEBUG")]
    static void CountFirstHit(Vector3 origin, Vector3 direction, WallScanStats stats)
    {
    }
}
