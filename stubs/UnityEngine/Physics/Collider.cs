// Stand-in for UnityEngine.Collider, BoxCollider and CapsuleCollider: volumes the physics queries see as oriented boxes.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // The body on this object or the nearest parent, as a collider joins the closest one above it.
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds => Box().Bounds;

        // The collider's volume in its own space; each kind says what box it takes.
        internal virtual Vector3 LocalCenter => Vector3.zero;

        internal virtual Vector3 LocalSize => Vector3.zero;

        // What the queries may see: a live, enabled collider on an object active in the hierarchy.
        internal bool Live => !Destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;

        internal PhysicsBox Box() => PhysicsBox.Of(transform.localToWorldMatrix, LocalCenter, LocalSize);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override Vector3 LocalCenter => center;

        internal override Vector3 LocalSize => size;
    }

    // Seen by the queries as the box around the capsule, along its direction axis.
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        // 0, 1, 2: the capsule's length runs along local x, y or z.
        public int direction = 1;

        internal override Vector3 LocalCenter => center;

        internal override Vector3 LocalSize
        {
            get
            {
                float across = 2f * radius;
                float along = Mathf.Max(height, across);
                return new Vector3(direction == 0 ? along : across, direction == 1 ? along : across,
                    direction == 2 ? along : across);
            }
        }
    }
}
