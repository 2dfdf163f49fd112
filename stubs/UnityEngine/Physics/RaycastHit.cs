// Stand-in for UnityEngine.RaycastHit and QueryTriggerInteraction: what a physics query found.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public partial struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }
}
