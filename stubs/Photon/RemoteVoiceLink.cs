// Stand-in for Photon Voice's RemoteVoiceLink: a remote stream whose decoded frames the host feeds in.
using System;

namespace Photon.Voice
{
    public partial class RemoteVoiceLink
    {
        // Host: a stream with the given format.
        public RemoteVoiceLink(VoiceInfo info)
        {
            VoiceInfo = info;
        }

        public VoiceInfo VoiceInfo { get; }

        public event Action<FrameOut<float>> FloatFrameDecoded;

        public event Action RemoteVoiceRemoved;

        // Host, from any thread (Photon raises it on its decode thread): a frame was decoded.
        public void RaiseFloatFrameDecoded(FrameOut<float> frame)
            => FloatFrameDecoded?.Invoke(frame);

        // Host, from any thread: the stream has ended and is gone.
        public void RaiseRemoteVoiceRemoved()
            => RemoteVoiceRemoved?.Invoke();
    }
}
