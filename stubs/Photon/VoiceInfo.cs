// Stand-in for Photon Voice's VoiceInfo: the format of a remote voice stream and the sender's user data.
namespace Photon.Voice
{
    public partial struct VoiceInfo
    {
        // Host: describes a stream; userData is the PhotonView id of the speaking player in this game.
        public VoiceInfo(int samplingRate, int channels, object userData)
        {
            SamplingRate = samplingRate;
            Channels = channels;
            UserData = userData;
        }

        public int SamplingRate { get; }
        public int Channels { get; }
        public object UserData { get; }
    }
}
