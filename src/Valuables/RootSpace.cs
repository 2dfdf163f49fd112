namespace evderix.Valuables
{
    /// <summary>
    /// A transform under another one: the meshes and the colliders are world-space
    /// shapes either way, so everything is measured in root's own local space.
    /// </summary>
    internal static class RootSpace
    {
        /// <summary>
        /// The union of the filters' mesh bounds, measured in <paramref name="root"/>'s local space.
        /// </summary>
        public static UnityEngine.Bounds Bounds(UnityEngine.Transform root, System.Collections.Generic.IEnumerable<UnityEngine.MeshFilter> filters)
        {
            UnityEngine.Matrix4x4 toRoot = root.worldToLocalMatrix;
            UnityEngine.Bounds result = new UnityEngine.Bounds();
            bool first = true;
            // Null filters and filters without a mesh are skipped; when none remain the result is
            // an empty box at the origin.
            foreach (UnityEngine.MeshFilter filter in filters)
            {
                if (filter == null || filter.sharedMesh == null) continue;

                UnityEngine.Bounds local = filter.sharedMesh.bounds;
                // The part's world transform, not its local one - the parts are
                // parented unevenly, and only world places them where the game shows them.
                UnityEngine.Matrix4x4 toRootForPart = toRoot * filter.transform.localToWorldMatrix;

                // All eight corners: a transformed box is not itself a box.
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i from 0 to 7 visits
                    // every corner once; i = 5 gives (+x, -y, +z).
                    UnityEngine.Vector3 corner = local.center +
                        UnityEngine.Vector3.Scale(local.extents, new UnityEngine.Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    UnityEngine.Vector3 inRoot = toRootForPart.MultiplyPoint3x4(corner);
                    // The first corner seeds the box at zero size, so the default bounds at the
                    // origin never enter the union.
                    if (first) { result = new UnityEngine.Bounds(inRoot, UnityEngine.Vector3.zero); first = false; }
                    else result.Encapsulate(inRoot);
                }
            }
            return result;
        }

        /// <summary>
        /// Puts <paramref name="t"/> at <paramref name="localPosition"/> in root's space, with
        /// root's rotation, and scales it so that its world scale matches root's.
        /// </summary>
        public static void Place(UnityEngine.Transform t, UnityEngine.Transform root, UnityEngine.Vector3 localPosition)
        {
            // Position and rotation are set in world space, so they hold whatever t's parent is.
            t.position = root.TransformPoint(localPosition);
            t.rotation = root.rotation;
            // t must have a parent with no zero axis in its world scale; a root scale of 2 under a
            // parent of 0.5 gives a local scale of 4.
            UnityEngine.Vector3 ps = t.parent.lossyScale;
            UnityEngine.Vector3 rs = root.lossyScale;
            t.localScale = new UnityEngine.Vector3(rs.x / ps.x, rs.y / ps.y, rs.z / ps.z);
        }
    }
}
