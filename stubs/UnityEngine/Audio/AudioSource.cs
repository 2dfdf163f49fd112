// Stand-in for UnityEngine.AudioSource and AudioListener: playback that advances with the frames.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
        ReverbZoneMix,
        Spread,
    }

    public enum AudioVelocityUpdateMode
    {
        Auto,
    }

    public partial class AudioListener : Behaviour
    {
        static bool _pause;

        static AudioListener()
        {
            Host.WorldReset += () => _pause = false;
        }

        // While set, sources stop advancing (unless they ignore the listener's pause).
        public static bool pause
        {
            get => _pause;
            set => _pause = value;
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        public bool loop;
        public float volume = 1f;
        public float pitch = 1f;
        public float panStereo;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public int priority = 128;
        public float dopplerLevel = 1f;
        public float spread;
        public float reverbZoneMix = 1f;
        public bool spatialize;
        public bool spatializePostEffects;
        public bool bypassEffects;
        public bool bypassListenerEffects;
        public bool bypassReverbZones;
        public bool ignoreListenerPause;
        public bool ignoreListenerVolume;
        public AudioVelocityUpdateMode velocityUpdateMode = AudioVelocityUpdateMode.Auto;
        public AudioMixerGroup outputAudioMixerGroup;

        Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new();

        // Playback is not part of what Instantiate copies.
        [NonSerialized] bool _playing;
        [NonSerialized] float _position;
        [NonSerialized] List<float> _oneShotsLeft = new();

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) =>
            _curves.TryGetValue(type, out var curve) ? curve : null;

        public bool isPlaying
        {
            get
            {
                DropIfSilenced();
                if (Paused) return false;
                return _playing || _oneShotsLeft.Count > 0;
            }
        }

        public int timeSamples
        {
            get
            {
                DropIfSilenced();
                return (int)_position;
            }
            set
            {
                int last = clip != null ? clip.samples : 0;
                _position = Math.Clamp(value, 0, Math.Max(0, last));
            }
        }

        public void Play() => Play(true);

        // Sound.Play prints its own line for the clip it plays.
        internal void Play(bool announce)
        {
            if (clip == null || !isActiveAndEnabled) return;
            _playing = true;
            if (_position >= clip.samples) _position = 0f;
            if (announce) Console.WriteLine($"[Sound] {clip.name}");
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            // The volumeScale argument is ignored in this stub, unlike Unity, which scales the
            // one-shot's volume by it; only the clip's length is kept, to time how long it counts
            // as playing.
            _oneShotsLeft.Add(clip.length);
            Console.WriteLine($"[Sound] {clip.name}");
        }

        public void Stop()
        {
            _playing = false;
            _position = 0f;
            _oneShotsLeft.Clear();
        }

        bool Paused => AudioListener.pause && !ignoreListenerPause;

        // A disabled or deactivated source stops, as a muted component would.
        void DropIfSilenced()
        {
            if (!isActiveAndEnabled && (_playing || _oneShotsLeft.Count > 0)) Stop();
        }

        internal override void HostTick(float deltaTime)
        {
            DropIfSilenced();
            if (Paused || !isActiveAndEnabled) return;
            // A negative pitch still moves playback forward here, at its magnitude, unlike Unity,
            // where a negative pitch plays the clip backwards.
            float rate = Math.Abs(pitch);

            for (int i = _oneShotsLeft.Count - 1; i >= 0; i--)
            {
                _oneShotsLeft[i] -= deltaTime * rate;
                if (_oneShotsLeft[i] <= 0f) _oneShotsLeft.RemoveAt(i);
            }

            if (!_playing) return;
            if (clip == null || clip.samples == 0)
            {
                Stop();
                return;
            }
            _position += deltaTime * clip.frequency * rate;
            if (_position < clip.samples) return;
            if (loop) _position %= clip.samples;
            else
            {
                _playing = false;
                _position = 0f;
            }
        }
    }
}
