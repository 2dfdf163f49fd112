// Stand-in for UnityEngine's math types (AnimationCurve): only what src/ calls.
namespace UnityEngine
{
    // The host fills a curve's keys from its assets; nothing in this world does, so a curve has
    // no keys and, like an empty curve, evaluates to 0.
    public class AnimationCurve
    {
        public int length => 0;

        public float Evaluate(float time) => 0f;
    }
}
