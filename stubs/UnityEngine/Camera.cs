// Stand-in for UnityEngine.Camera: Camera.main and a perspective projection into the viewport.
using System;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        // Vertical field of view in degrees.
        public float fieldOfView = 60f;
        public float farClipPlane = 1000f;
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        public static Camera main
        {
            get
            {
                foreach (var camera in LiveOf<Camera>())
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        // x and y run 0..1 across the view (0.5 at its centre); z is the depth along the camera's forward.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float depth = local.z;
            float halfHeight = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * aspect;
            // A point in the camera's own plane has no projection; it lands at infinity.
            float w = depth != 0f ? depth : 1e-6f;
            return new Vector3(
                0.5f + 0.5f * local.x / (w * halfWidth),
                0.5f + 0.5f * local.y / (w * halfHeight),
                depth);
        }
    }
}
