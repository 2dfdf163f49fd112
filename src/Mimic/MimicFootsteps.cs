/*
 * Plays footstep sounds for the mimic through an AudioSource made from AudioManager's footstep
 * prefab and placed under the feet. Steps come from two paths: animation events through
 * FromAnimation, or a distance-based fallback in Tick. The fallback stays off for good once any
 * animation event has arrived, and it only starts after 1.5 s of unbroken walking. Both paths end
 * in Play, which rate-limits steps, raycasts for the floor's material type and picks a clip from
 * the matching preset. It configures the source once from the first sound, then plays the clip at
 * half volume. Create must add the component, because it sets the feet transform and the layer
 * mask.
 */
using UnityEngine;
using evderix.Mimic.Logic;

namespace evderix.Mimic
{
    /// <summary>
    /// 想像プレハブの足音。
    /// 
    /// アニメーションのフレーム指定イベントが取れなかった場合は
    /// 歩いた距離からステップを打つ。イベントが一度でも取れたらフォールバックは止める。
    /// </summary>
    internal sealed class MimicFootsteps : MonoBehaviour
    {
        /// <summary>
        /// Scales every step's volume after the random variation is added.
        /// </summary>
        private const float OtherPlayerVolume = 0.5f;
        /// <summary>
        /// Minimum seconds between any two steps, whichever path asked for them.
        /// </summary>
        private const float MinInterval = 0.15f;
        /// <summary>
        /// Seconds of continuous movement Tick needs before it starts counting distance.
        /// </summary>
        private const float FallbackAfterWalking = 1.50f;
        /// <summary>
        /// World units between fallback steps; at speed 3 this gives one step every 0.3 s.
        /// </summary>
        private const float FallbackStride = 0.9f;
        /// <summary>
        /// Material type used after the floor raycast misses twice in a row.
        /// </summary>
        private const Materials.Type ResetType = Materials.Type.Normal;

        private Transform _feet;
        private AudioSource _source;
        private AudioLowPassLogic _lowPass;

        private bool _configured;
        private int _ownLayerMask;

        /// <summary>
        /// Kept between steps, so a single missed raycast still plays the previous surface's sound.
        /// </summary>
        private Materials.Type _lastType = ResetType;
        /// <summary>
        /// Consecutive floor misses; cleared on a hit or once it reaches 2.
        /// </summary>
        private int _misses;
        /// <summary>
        /// Time.time of the last step; starting at -10 means the first step is never rate-limited.
        /// </summary>
        private float _lastPlay = -10f;

        /// <summary>
        /// Set by the first animation event; from then on Tick only resets and returns.
        /// </summary>
        private bool _eventsSeen;
        private bool _fallbackLogged;
        private float _walkingTime;
        private float _distanceSinceStep;

        /// <summary>
        /// Drives clip choice and the volume and pitch variation.
        /// </summary>
        private readonly System.Random _random = new System.Random();

        /// <summary>
        /// Stores a mask of the mimic's own layer so the floor raycast skips its own colliders. If
        /// AudioManager, its prefab or the prefab's AudioSource is missing, the component is still
        /// returned, but _source stays null and Play does nothing.
        /// </summary>
        public static MimicFootsteps Create(Transform feet, int ownLayer)
        {
            MimicFootsteps footsteps = feet.gameObject.AddComponent<MimicFootsteps>();
            footsteps._feet = feet;
            footsteps._ownLayerMask = 1 << ownLayer;

            GameObject prefab = AudioManager.instance != null ? AudioManager.instance.AudioFootstep : null;
            if (prefab == null)
                return footsteps;

            GameObject instance = Instantiate(prefab, feet);
            instance.name = "Steps";
            instance.transform.localPosition = Vector3.zero;

            footsteps._source = instance.GetComponent<AudioSource>();
            footsteps._lowPass = instance.GetComponent<AudioLowPassLogic>();

            if (footsteps._source == null)
                return footsteps;

            // Stops the prefab from sounding by itself, so it only plays through PlayOneShot.
            footsteps._source.playOnAwake = false;
            footsteps._source.loop = false;
            footsteps._source.Stop();
            return footsteps;
        }

        // 歩行モーションに置いたイベントから
        public void FromAnimation(Materials.SoundType type)
        {
            if (!_eventsSeen)
            {
                _eventsSeen = true;
                MimicLog.Info("footsteps via animation events");
            }

            Play(type);
        }

        // 移動速度から歩いた距離で補う。アニメーションのイベントが取れていたときは何もしない
        public void Tick(bool moving, float speed, float deltaTime)
        {
            // Stopping clears both counters, so after every stop the fallback waits another 1.5 s.
            if (_eventsSeen || !moving)
            {
                _walkingTime = 0f;
                _distanceSinceStep = 0f;
                return;
            }

            _walkingTime += deltaTime;
            if (_walkingTime < FallbackAfterWalking)
                return;

            if (!_fallbackLogged)
            {
                MimicLog.Info("footsteps via travel fallback (walking)");
                _fallbackLogged = true;
            }

            // At speed 2 and deltaTime 0.02 the distance grows 0.04 per frame, so a step fires on
            // the 23rd frame (0.92 ≥ 0.9).
            _distanceSinceStep += speed * deltaTime;
            if (_distanceSinceStep < FallbackStride)
                return;

            // The overshoot is dropped instead of being carried into the next stride.
            _distanceSinceStep = 0f;
            // Fallback steps always use the light sound.
            Play(Materials.SoundType.Light);
        }

        private void Play(Materials.SoundType type)
        {
            if (_source == null || !_source.isActiveAndEnabled)
                return;

            // Any step, from either path, within 0.15 s of the last one is dropped.
            if (Time.time - _lastPlay < MinInterval)
                return;

            Materials materials = Materials.Instance;
            if (materials == null || materials.MaterialList == null)
                return;

            Vector3 position = _feet.position;
            // May move the position to the floor hit point and update _lastType, which chooses the
            // preset below.
            FindFloor(materials, ref position);

            MaterialPreset preset = null;
            foreach (MaterialPreset candidate in materials.MaterialList)
            {
                // Takes the first preset whose type matches.
                if (candidate != null && candidate.Type == _lastType) { preset = candidate; break; }
            }
            if (preset == null)
                return;

            // Any type other than Medium or Heavy uses the light sound.
            Sound sound = type switch
            {
                Materials.SoundType.Medium => preset.FootstepMedium,
                Materials.SoundType.Heavy => preset.FootstepHeavy,
                _ => preset.FootstepLight,
            };
            if (sound == null || sound.Sounds == null || sound.Sounds.Length == 0)
                return;

            AudioClip clip = sound.Sounds[_random.Next(sound.Sounds.Length)];
            if (clip == null)
                return;

            // Runs once, from whichever sound plays first; later sounds do not reconfigure the
            // source.
            if (!_configured)
                Configure(sound);

            // For example, volume 0.8 with random 0.1 gives 0.7 to 0.9, then 0.35 to 0.45 after
            // halving.
            float volume = (sound.Volume + Range(-sound.VolumeRandom, sound.VolumeRandom))
                         * OtherPlayerVolume;

            // Only spatial sounds with an off-screen volume below 1 are reduced when off camera.
            if (sound.SpatialBlend > 0f && sound.OffscreenVolume < 1f && !OnScreen(position))
                volume *= sound.OffscreenVolume;

            _source.transform.position = position;
            _source.pitch = sound.Pitch + Range(-sound.PitchRandom, sound.PitchRandom);
            // A negative volume after variation is clamped to silence.
            _source.PlayOneShot(clip, Mathf.Max(0f, volume));

            _lastPlay = Time.time;
        }

        private void Configure(Sound sound)
        {
            _configured = true;

            // Multiplies the prefab's distances, so the falloff multiplier is applied only once.
            _source.minDistance *= sound.FalloffMultiplier;
            _source.maxDistance *= sound.FalloffMultiplier;
            _source.spatialBlend = sound.SpatialBlend;
            _source.reverbZoneMix = sound.ReverbMix;
            _source.dopplerLevel = sound.Doppler;
            // With the source at 1, the per-shot volume alone sets loudness.
            _source.volume = 1f;

            if (_lowPass != null)
                _lowPass.Setup();
        }

        // 足元の材質を調べる
        private void FindFloor(Materials materials, ref Vector3 position)
        {
            // Starts 0.1 above the feet and casts 1 unit down, so floors up to 0.9 below the feet
            // are found.
            Vector3 origin = position + Vector3.up * 0.1f;

            // Trigger colliders count; the mimic's own layer does not.
            int mask = materials.LayerMask.value & ~_ownLayerMask;
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 1f, mask, QueryTriggerInteraction.Collide))
            {
                // The surface may sit on the hit collider or on one of its parents.
                MaterialSurface surface = hit.collider.GetComponent<MaterialSurface>();
                if (surface == null)
                    surface = hit.collider.GetComponentInParent<MaterialSurface>();
                if (surface != null)
                {
                    _lastType = surface.Type;
                    _misses = 0;
                    position = hit.point;
                    return;
                }
            }

            // After a single miss the last type and the original position are kept; a second miss
            // resets the type to Normal.
            _misses++;
            if (_misses >= 2)
            {
                _lastType = ResetType;
                _misses = 0;
            }
        }

        private static bool OnScreen(Vector3 position)
        {
            Camera camera = Camera.main;
            // Without a main camera the step counts as on screen, so it is not reduced.
            if (camera == null)
                return true;

            Vector3 viewport = camera.WorldToViewportPoint(position);
            // Points in front of the camera within a 10% margin beyond the viewport edges count as
            // visible.
            return viewport.z > 0f && viewport.x > -0.1f && viewport.x < 1.1f
                && viewport.y > -0.1f && viewport.y < 1.1f;
        }

        private float Range(float min, float max)
        {
            // Uniform value from min up to, but not including, max.
            return min + (float)_random.NextDouble() * (max - min);
        }
    }
}
