/*
 * Gives the mimic its voice by playing Phrase sample arrays through an AudioSource on a child of
 * the head. The child is made from AudioManager's default audio prefab, and its settings are
 * copied from the imitated player's PlayerVoiceChat. Play builds a one-off mono clip with faded
 * edges and only accepts a phrase when no clip is held. Update, through MimicGuard, follows the
 * microphone multiplier, measures loudness at the playhead and releases the clip when playback
 * ends or reaches the stop point set by StopSpeaking. Release is the only place the clip and
 * samples are dropped, so IsPlaying stays true until then. The low-pass logic is added to
 * AudioManager's lowPassComponents list.
 */
using System;
using evderix.Mimic.Logic;
using UnityEngine;
using UnityEngine.Audio;

namespace evderix.Mimic
{
    /// <summary>
    /// 想像プレハブの声（PlayerVoiceChat に相当）。
    /// 発声はこのインスタンスから行い、鳴らし方は本人の AudioSource の設定を写して合わせる
    /// </summary>
    internal sealed class MimicVoice : MonoBehaviour
    {
        /// <summary>クリップの頭と尾の線形フェード。切り替わりで値が飛ぶとクリックノイズになる</summary>
        private const float FadeSeconds = 0.03f;

        /// <summary>黙らせるときは再生位置よりこの分だけ先からクリップを書き換える</summary>
        private const float StopLead = 0.1f;

        /// <summary>音量を測るサンプル数の窓</summary>
        private const int LoudnessWindow = 1024;

        /// <summary>
        /// The voice's volume before the imitated player's microphone multiplier.
        /// </summary>
        private const float VoiceGain = 0.5f;

        /// <summary>
        /// Source of the copied settings and the microphone multiplier; Setup and CopyFromColleague
        /// read it without a null check.
        /// </summary>
        private PlayerVoiceChat _imitated;
        private AudioSource _source;
        private AudioLowPassFilter _filter;
        private AudioLowPassLogic _lowPass;

        private AudioClip _clip;
        /// <summary>
        /// The same faded data as _clip, kept so StopSpeaking can rewrite it and Measure can read
        /// it.
        /// </summary>
        private float[] _samples;

        // 黙らせたときはこのサンプル位置で止める（-1 は指定なし）
        private int _stopAt = -1;

        /// <summary>
        /// The imitated microphone multiplier, never below 0; the voice gain is 0.5 times this.
        /// </summary>
        private float _multiplier = 1f;
        private Action _tick;

        /// <summary>
        /// Stays true after the audio ends, until Tick or StopSpeaking calls Release.
        /// </summary>
        public bool IsPlaying => _clip != null;
        public float Loudness { get; private set; }

        public float VolumeMultiplier => _multiplier;
        public bool Muffled => _lowPass != null && _lowPass.LowPass;

        private void Awake()
        {
            _tick = Tick;
        }

        public static MimicVoice Create(Transform head, PlayerVoiceChat imitatedVoice)
        {
            // Without the prefab a bare object is used, and Setup adds the missing audio
            // components.
            GameObject prefab = AudioManager.instance != null ? AudioManager.instance.AudioDefault : null;

            GameObject holder;
            if (prefab != null)
                holder = Instantiate(prefab, head);
            else
            {
                holder = new GameObject();
                holder.transform.SetParent(head, false);
            }

            holder.name = "Audio";
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;

            MimicVoice voice = holder.AddComponent<MimicVoice>();
            voice.Setup(imitatedVoice);
            return voice;
        }

        /// <summary>
        /// Can be called again; components are only looked up or added the first time, while
        /// _source is still null.
        /// </summary>
        public void Setup(PlayerVoiceChat imitatedVoice)
        {
            _imitated = imitatedVoice;

            if (_source == null)
            {
                _source = GetComponent<AudioSource>();
                if (_source == null)
                    _source = gameObject.AddComponent<AudioSource>();

                _filter = GetComponent<AudioLowPassFilter>();
                if (_filter == null)
                    _filter = gameObject.AddComponent<AudioLowPassFilter>();

                _lowPass = GetComponent<AudioLowPassLogic>();
                if (_lowPass == null)
                    _lowPass = gameObject.AddComponent<AudioLowPassLogic>();

                // Stops anything the prefab might play by itself before it is used for phrases.
                _source.playOnAwake = false;
                _source.loop = false;
                _source.Stop();
                _source.clip = null;
            }

            // 本人の PlayerVoiceChat の AudioSource 設定を写す
            CopyFromColleague();

            AudioLowPassLogic lowPass = _lowPass;

            // Copies the donor's custom volume and falloff overrides onto this voice's low-pass
            // logic.
            AudioLowPassLogic donor = imitatedVoice.lowPassLogic;
            if (donor != null)
            {
                lowPass.HasCustomVolume = donor.HasCustomVolume;
                lowPass.CustomVolume = donor.CustomVolume;
                lowPass.HasCustomFalloff = donor.HasCustomFalloff;
                lowPass.CustomFalloff = donor.CustomFalloff;
            }

            AudioLowPassFilter donorFilter = imitatedVoice.audioSource != null
                ? imitatedVoice.audioSource.GetComponent<AudioLowPassFilter>()
                : null;

            if (donorFilter != null)
            {
                _filter.lowpassResonanceQ = donorFilter.lowpassResonanceQ;
                AnimationCurve curve = donorFilter.customCutoffCurve;
                // Empty donor curves are skipped, so the filter keeps its own.
                if (curve != null && curve.length > 0)
                    _filter.customCutoffCurve = curve;
            }

            // The multiplier was just refreshed by CopyFromColleague.
            _source.volume = VoiceGain * _multiplier;

            lowPass.Fetch = true;
            lowPass.Setup();
            lowPass.Volume = VoiceGain * _multiplier;
            // The cutoff starts at the low-pass logic's maximum.
            _filter.cutoffFrequency = lowPass.LowPassMax;

            // AudioManager の一覧に入っていなければ加える
            AudioManager manager = AudioManager.instance;
            // The Contains check stops repeat Setup calls from adding the same entry twice.
            bool registered = manager != null && manager.lowPassComponents.Contains(lowPass);
            if (manager != null && !registered)
                manager.lowPassComponents.Add(lowPass);
        }

        /// <summary>フレーズを鳴らし、鳴らせたかを返す</summary>
        public bool Play(Phrase phrase)
        {
            if (_source == null || _lowPass == null || phrase == null
                || phrase.Samples == null || phrase.Samples.Length == 0 || phrase.SampleRate <= 0)
                return false;

            // 鳴っている間は次を受け付けない
            if (IsPlaying)
                return false;

            // Settings are copied again for each phrase, so changes on the imitated source take
            // effect.
            if (_imitated != null)
            {
                CopyFromColleague();
                _lowPass.Fetch = true;
                _lowPass.Setup();
            }

            _lowPass.Volume = VoiceGain * _multiplier;

            // Works on a copy, so fading leaves the phrase's own array untouched.
            float[] samples = (float[])phrase.Samples.Clone();

            // 切り替わりの瞬間に値が飛ぶとノイズになるのでクリップの頭と尾をフェードさせる
            {
                // The fade is capped at half the length so head and tail do not overlap; at 24000
                // Hz it is 720 samples, but a 1000-sample phrase gets 500.
                int fade = Mathf.Min(Mathf.RoundToInt(FadeSeconds * phrase.SampleRate), samples.Length / 2);
                for (int i = 0; i < fade; i++)
                {
                    // The gain rises from 0 at the first and last samples toward 1 at the fade's
                    // inner edge.
                    float gain = (float)i / fade;
                    samples[i] *= gain;
                    samples[samples.Length - 1 - i] *= gain;
                }
            }

            // Mono, not streamed, one frame per sample.
            AudioClip clip = AudioClip.Create("clip", samples.Length, 1, phrase.SampleRate, false);
            clip.SetData(samples, 0);

            _clip = clip;
            _samples = samples;
            // Clears any stop point left from an earlier phrase.
            _stopAt = -1;
            _source.clip = clip;
            _source.timeSamples = 0;
            _source.Play();

            Loudness = Measure(0);
            return true;
        }

        /// <summary>鳴っている音の続きをフェードアウトさせて黙らせる。</summary>
        public void StopSpeaking()
        {
            // Once a stop point is set, further calls do nothing until the clip is released.
            if (_clip == null || _source == null || _samples == null || _stopAt >= 0)
                return;

            // 再生が終わっているならそのまま片付ける
            if (!_source.isPlaying)
            {
                Release();
                return;
            }

            int frequency = _clip.frequency;
            int total = _samples.Length;
            // Rewrites from 0.1 s past the playhead. For example, at 48000 Hz with the playhead at
            // 10000, writing starts at 14800, the fade is 1440 samples and the stop point is
            // 16240.
            int write = _source.timeSamples + Mathf.CeilToInt(StopLead * frequency);

            // With less than 0.1 s left, the clip plays out and stops at its end.
            if (write >= total)
            {
                _stopAt = total;
                return;
            }

            int fade = Mathf.Max(1, Mathf.RoundToInt(FadeSeconds * frequency));
            float[] tail = new float[total - write];

            for (int i = 0; i < tail.Length; i++)
            {
                // The gain falls from 1 - 1/fade to 0 at index fade - 1, and stays 0 after that.
                float gain = i < fade ? 1f - (float)(i + 1) / fade : 0f;
                tail[i] = _samples[write + i] * gain;
                // Keeps the stored samples matching the clip, so Measure reads the faded data.
                _samples[write + i] = tail[i];
            }

            _clip.SetData(tail, write);
            // Tick releases the clip once the playhead passes the end of the fade.
            _stopAt = Mathf.Min(total, write + fade);
        }

        private void Update()
        {
            if (MimicGuard.Disabled)
                return;

            MimicGuard.Run("talk", _tick);
        }

        private void Tick()
        {
            if (_source == null || _lowPass == null)
                return;

            // The multiplier follows the imitated microphone setting every frame.
            if (_imitated != null)
                _multiplier = Mathf.Max(0f, _imitated.microphoneVolumeMultiplier);

            _lowPass.Volume = VoiceGain * _multiplier;

            if (_clip == null)
            {
                Loudness = 0f;
                return;
            }

            int position = _source.timeSamples;
            // A source that is not playing does not count as finished while AudioListener.pause is
            // set.
            if ((!_source.isPlaying && !AudioListener.pause) || (_stopAt >= 0 && position >= _stopAt))
            {
                Release();
                return;
            }

            Loudness = Measure(position);
        }

        private float Measure(int position)
        {
            float[] samples = _samples;
            if (samples == null || position < 0 || position >= samples.Length)
                return 0f;

            // Mean absolute value over up to 1024 samples from the position. The full window is
            // always the divisor, so 256 remaining samples of 0.4 give 0.1.
            int end = Mathf.Min(samples.Length, position + LoudnessWindow);
            float sum = 0f;
            for (int i = position; i < end; i++)
                sum += Mathf.Abs(samples[i]);

            return sum / LoudnessWindow;
        }

        private void Release()
        {
            if (_source != null)
            {
                _source.Stop();
                _source.clip = null;
            }

            // Destroys the clip built in Play.
            if (_clip != null)
                Destroy(_clip);

            _clip = null;
            _samples = null;
            _stopAt = -1;

            Loudness = 0f;
        }

        private void OnDestroy()
        {
            // Any exception during teardown is swallowed.
            try
            {
                Release();
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// PlayerVoiceChat が付けている AudioSource の設定を写し、空間ブレンドの値を返す。
        /// </summary>
        private float CopyFromColleague()
        {
            // Needs _source and _imitated to be set already.
            AudioSource destination = _source;
            PlayerVoiceChat colleague = _imitated;

            AudioSource origin = colleague.audioSource;
            if (origin != null)
            {
                destination.minDistance = origin.minDistance;
                destination.dopplerLevel = origin.dopplerLevel;
                destination.priority = origin.priority;
                destination.panStereo = origin.panStereo;

                destination.spatialize = origin.spatialize;
                destination.spatializePostEffects = origin.spatializePostEffects;
                destination.bypassEffects = origin.bypassEffects;
                destination.bypassListenerEffects = origin.bypassListenerEffects;
                destination.bypassReverbZones = origin.bypassReverbZones;
                destination.ignoreListenerPause = origin.ignoreListenerPause;
                destination.ignoreListenerVolume = origin.ignoreListenerVolume;
                destination.velocityUpdateMode = origin.velocityUpdateMode;
                destination.spread = origin.spread;
                destination.reverbZoneMix = origin.reverbZoneMix;

                CopyCurve(origin, destination, AudioSourceCurveType.CustomRolloff);
                CopyCurve(origin, destination, AudioSourceCurveType.Spread);
                CopyCurve(origin, destination, AudioSourceCurveType.ReverbZoneMix);

                destination.rolloffMode = origin.rolloffMode;
            }

            // マイク音声のミキサーグループを使い、無ければ元の AudioSource のものを使う
            AudioMixerGroup mixer = colleague.mixerMicrophoneSound;
            if (mixer == null && origin != null)
                mixer = origin.outputAudioMixerGroup;
            destination.outputAudioMixerGroup = mixer;

            // Falloff comes from the donor's low-pass logic, then from the donor's maxDistance;
            // maxDistance changes only when the result is positive.
            float falloff = colleague.lowPassLogic != null ? colleague.lowPassLogic.Falloff : 0f;

            if (falloff <= 0f && origin != null)
                falloff = origin.maxDistance;

            if (falloff > 0f)
                destination.maxDistance = falloff;

            float spatialBlend = colleague.voiceTargetAudioSourceSpatialBlend;
            // Blends below 0.999 become 1, so 0.5 gives 1, while 0.9995 is kept.
            destination.spatialBlend = spatialBlend >= 0.999f ? Mathf.Min(spatialBlend, 1f) : 1f;
            destination.pitch = 1f;

            _multiplier = Mathf.Max(0f, colleague.microphoneVolumeMultiplier);

            // Returns the blend exactly as read from the PlayerVoiceChat, before clamping.
            return spatialBlend;
        }

        private static void CopyCurve(AudioSource from, AudioSource to, AudioSourceCurveType type)
        {
            AnimationCurve curve = from.GetCustomCurve(type);
            // Empty curves are skipped, so the destination keeps its own curve of that type.
            if (curve != null && curve.length > 0)
                to.SetCustomCurve(type, curve);
        }
    }
}
