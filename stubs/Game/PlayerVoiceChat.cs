// Stand-in for the game's PlayerVoiceChat: a player's voice object, its network view, mic gain and talking state.
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public partial class PlayerVoiceChat : MonoBehaviour
{
    // The local player's voice chat.
    public static PlayerVoiceChat instance;

    public PhotonView photonView;
    public float microphoneVolumeMultiplier = 1f;

    // Host: whether the player is talking right now.
    public bool isTalking;

    public AudioSource audioSource;
    public AudioLowPassLogic lowPassLogic;
    public AudioMixerGroup mixerMicrophoneSound;
    public float voiceTargetAudioSourceSpatialBlend = 1f;

    // The host gives the object its PhotonView (with its owner) before adding this component.
    void Awake()
    {
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
        if (photonView != null && photonView.Owner != null && photonView.Owner.IsLocal)
            instance = this;
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}
