// Stand-in for Photon Voice's Unity Speaker: the component a remote stream is linked to.
using System.Runtime.CompilerServices;

namespace Photon.Voice.Unity
{
    public partial class Speaker : UnityEngine.MonoBehaviour
    {
        public RemoteVoiceLink RemoteVoice { get; private set; }

        // Host: links a remote stream to this speaker. Patched by src (a postfix binds the parameter by the name "stream").
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Link(RemoteVoiceLink stream)
        {
            RemoteVoice = stream;
        }
    }
}
