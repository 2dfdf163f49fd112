// Stand-in for UnityEngine.AudioLowPassFilter: the cutoff settings of a source's low-pass filter.
namespace UnityEngine
{
    public partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;

        public float lowpassResonanceQ = 1f;

        // Cutoff by distance to the listener; null when none is set.
        public AnimationCurve customCutoffCurve;
    }
}
