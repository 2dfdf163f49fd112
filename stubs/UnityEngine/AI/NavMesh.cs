// Stand-in for UnityEngine.AI.NavMesh and its queries: the walkable surface is the top of the scene's static colliders.
using System;
using System.Collections.Generic;
using Unity.AI.Navigation;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid,
    }

    public partial struct NavMeshHit
    {
        public Vector3 position;
    }

    public partial struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }

        // Bit 0 is the walkable area, the only one the stand-in's surface has.
        public int areaMask { get; set; }
    }

    public partial class NavMeshPath
    {
        Vector3[] _corners = Array.Empty<Vector3>();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public Vector3[] corners => (Vector3[])_corners.Clone();

        internal void Set(List<Vector3> corners, NavMeshPathStatus status)
        {
            _corners = corners.ToArray();
            this.status = status;
        }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        // The nearest walkable point straight above or below the given one, within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            var scene = NavScene.Take(filter.agentTypeID, filter.areaMask);
            if (scene == null || !scene.Floor(sourcePosition, maxDistance, maxDistance, out var floor)) return false;
            hit = new NavMeshHit { position = floor };
            return true;
        }

        // The straight line when it is clear, else a route around what blocks it; false when an end is
        // not walkable. A route that cannot reach the end is partial, ending at its closest point.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            var corners = new List<Vector3>();
            var scene = NavScene.Take(filter.agentTypeID, filter.areaMask);
            if (scene == null
                || !scene.Floor(sourcePosition, NavScene.EndTolerance, NavScene.EndTolerance, out var from)
                || !scene.Floor(targetPosition, NavScene.EndTolerance, NavScene.EndTolerance, out var to))
            {
                path.Set(corners, NavMeshPathStatus.PathInvalid);
                return false;
            }
            bool complete = scene.Route(from, to, corners);
            path.Set(corners, complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial);
            return true;
        }
    }

    // The walkable surface as the scene is now: live, enabled, solid colliders with no rigidbody above
    // them (moving things, doors and players' bodies are not part of it), players' layer left out.
    internal sealed class NavScene
    {
        // How far above or below a path's end the surface may be.
        internal const float EndTolerance = 0.5f;
        // The height an agent steps up or down between two points of a walk.
        const float StepHeight = 0.5f;
        // Free height a point needs above it to be stood on.
        const float Headroom = 1f;
        // Heights above the surface at which a wall blocks a walk.
        static readonly float[] BodyHeights = { 0.5f, 1.2f };
        const float Cell = 0.5f;
        const int MaxNodes = 2000;

        readonly List<NavBox> _boxes = new();

        // The surface for that agent type, or null when no enabled NavMeshSurface of that type is in
        // the scene or the area mask leaves out the walkable area.
        internal static NavScene Take(int agentTypeID, int areaMask)
        {
            if ((areaMask & 1) == 0) return null;
            bool baked = false;
            foreach (var surface in Object.LiveOf<NavMeshSurface>())
                if (surface.gameObject != null && surface.isActiveAndEnabled && surface.agentTypeID == agentTypeID) baked = true;
            if (!baked) return null;

            var scene = new NavScene();
            int players = LayerMask.GetMask("Player");
            foreach (var collider in Object.LiveOf<Collider>())
            {
                if (!collider.Live || collider.isTrigger || collider.attachedRigidbody != null) continue;
                if ((players & (1 << collider.gameObject.layer)) != 0) continue;
                scene._boxes.Add(new NavBox(collider.Box()));
            }
            return scene;
        }

        // The nearest box the ray (unit direction) enters within the distance; one it starts inside is
        // not entered.
        bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int skip, out float distance, out Vector3 normal, out int index)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            index = -1;
            float ox = origin.x, oy = origin.y, oz = origin.z, dx = direction.x, dy = direction.y, dz = direction.z;
            for (int i = 0; i < _boxes.Count; i++)
            {
                if (i == skip) continue;
                var box = _boxes[i];
                // Quick out: the ray passes outside the box's bounding sphere, or the sphere is out of reach.
                float cx = box.Cx - ox, cy = box.Cy - oy, cz = box.Cz - oz;
                float along = cx * dx + cy * dy + cz * dz;
                float off = cx * cx + cy * cy + cz * cz - along * along;
                if (off > box.R2 || along < -box.R || along - box.R > maxDistance) continue;
                if (!box.Enter(ox, oy, oz, dx, dy, dz, out float d, out int axis, out float sign) || d > maxDistance || d >= distance) continue;
                distance = d;
                normal = box.Axis(axis) * sign;
                index = i;
            }
            return index >= 0;
        }

        // The walkable point on the vertical through the given one, from `above` over it to `below`
        // under it, nearest to its height: an upward face with free headroom.
        internal bool Floor(Vector3 at, float above, float below, out Vector3 floor)
        {
            floor = default;
            bool found = false;
            var origin = at + Vector3.up * above;
            float left = above + below;
            for (int guard = 0; guard < 64 && left > 0f; guard++)
            {
                if (!Cast(origin, Vector3.down, left, -1, out float d, out var n, out int index)) break;
                var point = origin + Vector3.down * d;
                if (n.y > 0.5f && Free(point, index)
                    && (!found || Math.Abs(point.y - at.y) < Math.Abs(floor.y - at.y)))
                {
                    floor = point;
                    found = true;
                }
                // On from just inside the box that was hit, which the next cast then leaves out.
                origin = point + Vector3.down * 1e-3f;
                left -= d + 1e-3f;
            }
            return found;
        }

        // Nothing solid over the point up to the headroom (the box it lies on left out).
        bool Free(Vector3 point, int under) =>
            !Cast(point + Vector3.down * 0.01f, Vector3.up, Headroom + 0.01f, under, out _, out _, out _);

        // A walk in a straight line: no wall across it at body height, and ground all along it.
        internal bool Clear(Vector3 a, Vector3 b)
        {
            if (Blocked(a, b)) return false;
            var flat = b - a;
            flat.y = 0f;
            int steps = (int)MathF.Ceiling(flat.magnitude / Cell);
            for (int i = 1; i < steps; i++)
                if (!Floor(Vector3.Lerp(a, b, (float)i / steps), StepHeight, StepHeight, out _)) return false;
            return true;
        }

        bool Blocked(Vector3 a, Vector3 b)
        {
            var line = b - a;
            float length = line.magnitude;
            if (length < 1e-4f) return false;
            var unit = line / length;
            foreach (float h in BodyHeights)
                if (Cast(a + Vector3.up * h, unit, length, -1, out _, out _, out _)) return true;
            return false;
        }

        // Fills corners with the way from `from` to `to`: the straight line when clear, else a search
        // over a grid of cells around what blocks it, straightened. False (with the way to the closest
        // point reached) when the search finds no way.
        internal bool Route(Vector3 from, Vector3 to, List<Vector3> corners)
        {
            corners.Clear();
            if (Clear(from, to))
            {
                corners.Add(from);
                corners.Add(to);
                return true;
            }

            var position = new Dictionary<(int, int), Vector3>();
            var cost = new Dictionary<(int, int), float>();
            var parent = new Dictionary<(int, int), (int, int)>();
            var closed = new HashSet<(int, int)>();
            var open = new PriorityQueue<(int, int), float>();
            var start = (0, 0);
            position[start] = from;
            cost[start] = 0f;
            open.Enqueue(start, Vector3.Distance(from, to));
            var closest = start;
            float closestDistance = Vector3.Distance(from, to);
            bool reached = false;

            while (open.Count > 0 && closed.Count < MaxNodes)
            {
                var node = open.Dequeue();
                if (!closed.Add(node)) continue;
                var here = position[node];
                float left = Vector3.Distance(here, to);
                if (left < closestDistance)
                {
                    closestDistance = left;
                    closest = node;
                }
                var flat = to - here;
                flat.y = 0f;
                if (flat.magnitude <= 2f * Cell && Math.Abs(to.y - here.y) <= StepHeight && Clear(here, to))
                {
                    closest = node;
                    reached = true;
                    break;
                }

                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0) continue;
                        var next = (node.Item1 + dx, node.Item2 + dz);
                        if (closed.Contains(next)) continue;
                        if (!position.TryGetValue(next, out var there))
                        {
                            var above = new Vector3(from.x + next.Item1 * Cell, here.y, from.z + next.Item2 * Cell);
                            if (!Floor(above, StepHeight, StepHeight, out there)) continue;
                            position[next] = there;
                        }
                        if (Math.Abs(there.y - here.y) > StepHeight || Blocked(here, there)) continue;
                        float g = cost[node] + Vector3.Distance(here, there);
                        if (cost.TryGetValue(next, out float known) && known <= g) continue;
                        cost[next] = g;
                        parent[next] = node;
                        open.Enqueue(next, g + Vector3.Distance(there, to));
                    }
            }

            var way = new List<Vector3>();
            for (var at = closest; ; at = parent[at])
            {
                way.Insert(0, position[at]);
                if (at == start) break;
            }
            if (reached) way.Add(to);

            // Straightened: from each kept point, on to the farthest one that is clear in a line.
            corners.Add(way[0]);
            int i = 0;
            while (i < way.Count - 1)
            {
                int j = i + 1;
                while (j + 1 < way.Count && Clear(way[i], way[j + 1])) j++;
                corners.Add(way[j]);
                i = j;
            }
            return reached;
        }
    }

    // A collider's oriented box in plain floats, for the many rays a route search casts.
    internal readonly struct NavBox
    {
        public readonly float Cx, Cy, Cz, R, R2;
        readonly float _xx, _xy, _xz, _yx, _yy, _yz, _zx, _zy, _zz, _hx, _hy, _hz;

        public NavBox(PhysicsBox box)
        {
            Cx = box.Center.x;
            Cy = box.Center.y;
            Cz = box.Center.z;
            R = box.Half.magnitude;
            R2 = R * R;
            _xx = box.X.x; _xy = box.X.y; _xz = box.X.z;
            _yx = box.Y.x; _yy = box.Y.y; _yz = box.Y.z;
            _zx = box.Z.x; _zy = box.Z.y; _zz = box.Z.z;
            _hx = box.Half.x; _hy = box.Half.y; _hz = box.Half.z;
        }

        public Vector3 Axis(int i) => i == 0 ? new Vector3(_xx, _xy, _xz) : i == 1 ? new Vector3(_yx, _yy, _yz) : new Vector3(_zx, _zy, _zz);

        // Slab test in the box's axes: the distance at which the ray enters, the axis of the face it
        // enters by and that face's side. False when it misses or starts inside.
        public bool Enter(float ox, float oy, float oz, float dx, float dy, float dz, out float enter, out int axis, out float sign)
        {
            float px = ox - Cx, py = oy - Cy, pz = oz - Cz;
            enter = float.NegativeInfinity;
            axis = -1;
            sign = 0f;
            float leave = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float ax = i == 0 ? _xx : i == 1 ? _yx : _zx;
                float ay = i == 0 ? _xy : i == 1 ? _yy : _zy;
                float az = i == 0 ? _xz : i == 1 ? _yz : _zz;
                float half = i == 0 ? _hx : i == 1 ? _hy : _hz;
                float start = px * ax + py * ay + pz * az;
                float step = dx * ax + dy * ay + dz * az;
                if (Math.Abs(step) < 1e-12f)
                {
                    if (start < -half || start > half) return false;
                    continue;
                }
                float t1 = (-half - start) / step;
                float t2 = (half - start) / step;
                float side = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    side = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                    sign = side;
                }
                if (t2 < leave) leave = t2;
                if (enter > leave) return false;
            }
            return axis >= 0 && enter >= 0f;
        }
    }
}
