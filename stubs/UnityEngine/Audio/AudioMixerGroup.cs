// Stand-in for UnityEngine.Audio.AudioMixerGroup: a named mixer output an AudioSource sends to.
namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
