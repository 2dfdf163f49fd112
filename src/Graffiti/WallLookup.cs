/*
 * Answers two questions for a scan and caches them: whether a collider sits under a StartRoom,
 * Trap or ExtractionPoint, and whether a point lies within renderer bounds near a collider. Cached
 * answers last for the instance's lifetime, so scene changes after the first query of a collider
 * or transform aren't seen.
 */
using System.Collections.Generic;
using evderix.Graffiti.Logic;

namespace evderix.Graffiti;

// Caches per-collider and per-transform scene queries for a wall scan
internal sealed class WallLookup(UnityEngine.Transform stopAt)
{
    const int MaxLevels = 3;

    readonly UnityEngine.Transform _stopAt = stopAt;
    readonly Dictionary<UnityEngine.Collider, bool> _excluded = [];
    readonly Dictionary<UnityEngine.Transform, UnityEngine.Bounds[]> _visible = [];

    public bool IsExcluded(UnityEngine.Collider collider)
    {
        if (_excluded.TryGetValue(collider, out var known))
            return known;

        var value = collider.GetComponentInParent<StartRoom>() != null
                 || collider.GetComponentInParent<Trap>() != null
                 || collider.GetComponentInParent<ExtractionPoint>() != null;
        _excluded[collider] = value;
        return value;
    }

    // Visible if the bounds of an enabled renderer that isn't shadows-only cover the point
    public bool IsVisibleAt(UnityEngine.Collider collider, UnityEngine.Vector3 point)
    {
        var o = ToNumerics(point);
        var t = collider.transform;
        // Tests the collider's own transform and up to three ancestors, stopping before _stopAt or
        // past the root.
        for (var level = 0; level <= MaxLevels && t != null && t != _stopAt; t = t.parent, level++)
        {
            var bounds = BoundsUnder(t);
            for (var i = 0; i < bounds.Length; i++)
            {
                var b = bounds[i];
                if (WallProbe.InBox(o, ToNumerics(b.center), ToNumerics(b.extents))) return true;
            }
        }

        return false;
    }

    UnityEngine.Bounds[] BoundsUnder(UnityEngine.Transform root)
    {
        if (_visible.TryGetValue(root, out var cached))
            return cached;

        var all = new List<UnityEngine.Bounds>();
        // Collects renderers from every descendant, so each level up covers a wider region; each
        // transform's array is cached separately.
        var renderers = root.GetComponentsInChildren<UnityEngine.MeshRenderer>();
        for (var i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            if (r.enabled && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                all.Add(r.bounds);
        }

        var array = all.ToArray();
        _visible[root] = array;
        return array;
    }

    static System.Numerics.Vector3 ToNumerics(UnityEngine.Vector3 v)
    {
        return new System.Numerics.Vector3(v.x, v.y, v.z);
    }
}
