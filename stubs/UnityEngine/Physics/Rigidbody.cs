// Stand-in for UnityEngine.Rigidbody: the body a collider belongs to, with the state src reads and sets.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity;
    }
}
