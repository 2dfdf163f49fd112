// Stand-in for the game's audio: AudioManager and its prefabs, the low-pass logic on sound sources, Sound.Play, and the floor materials with their footstep sounds.
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

public partial class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public enum AudioType
    {
        Default,
        HighFalloff,
        LowFalloff,
        HigherFalloff,
        Attack,
    }

    // Prefabs with an AudioSource (and its low-pass parts): a sound's source, and a player's footsteps.
    public GameObject AudioDefault;
    public GameObject AudioFootstep;

    public List<AudioLowPassLogic> lowPassComponents = new();

    void Awake()
    {
        instance = this;
    }
}

// Muffles a source the listener cannot see: its filter drops to the low cutoff while a wall stands
// between the main camera and the source, and it drives the source's volume.
public partial class AudioLowPassLogic : MonoBehaviour
{
    // Setup takes the volume and falloff from the source when set.
    public bool Fetch;
    public float Volume = 1f;
    public float Falloff;
    public bool HasCustomVolume;
    public float CustomVolume = 1f;
    public bool HasCustomFalloff;
    public float CustomFalloff;
    public float LowPassMin = 1000f;
    public float LowPassMax = 20000f;
    public bool LowPass;

    // Found by Setup; a copy of the object finds its own.
    [NonSerialized] AudioSource _source;
    [NonSerialized] AudioLowPassFilter _filter;

    public void Setup()
    {
        _source = GetComponent<AudioSource>();
        _filter = GetComponent<AudioLowPassFilter>();
        if (_source != null && Fetch)
        {
            Volume = _source.volume;
            Falloff = _source.maxDistance;
        }
        if (HasCustomVolume) Volume = CustomVolume;
        if (HasCustomFalloff) Falloff = CustomFalloff;
        if (_source != null && Falloff > 0f) _source.maxDistance = Falloff;
    }

    void Start()
    {
        if (_source == null) Setup();
    }

    void Update()
    {
        if (_source == null) return;
        var listener = Camera.main;
        LowPass = listener != null && Physics.Linecast(listener.transform.position, transform.position,
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        _source.volume = Volume;
        if (_filter != null) _filter.cutoffFrequency = LowPass ? LowPassMin : LowPassMax;
    }
}

// A set of clips played one at a time, with the volume, pitch and falloff they play at.
public partial class Sound
{
    static readonly Random Pick = new();

    public AudioClip[] Sounds;
    public AudioManager.AudioType Type = AudioManager.AudioType.Default;
    public float Volume = 0.5f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchRandom;
    public float SpatialBlend = 1f;
    public float ReverbMix = 1f;
    public float Doppler = 1f;
    public float FalloffMultiplier = 1f;
    // Volume and falloff factors while the point is off the main camera's view.
    public float OffscreenVolume = 1f;
    public float OffscreenFalloff = 1f;

    // Plays one of the clips once at the point, from a source of its own that goes when the clip ends;
    // null when there is nothing to play.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[Pick.Next(Sounds.Length)];
        if (clip == null) return null;

        GameObject prefab = AudioManager.instance != null ? AudioManager.instance.AudioDefault : null;
        GameObject holder = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject();
        holder.name = "Sound " + clip.name;
        holder.transform.position = position;
        AudioSource source = holder.GetComponent<AudioSource>();
        if (source == null) source = holder.AddComponent<AudioSource>();

        float volume = (Volume + Spread(VolumeRandom)) * volumeMultiplier;
        float falloff = FalloffMultiplier * falloffMultiplier;
        if (SpatialBlend > 0f && !OnScreen(position))
        {
            volume *= OffscreenVolume * offscreenVolumeMultiplier;
            falloff *= OffscreenFalloff * offscreenFalloffMultiplier;
        }
        source.clip = clip;
        source.loop = false;
        source.volume = Math.Max(0f, volume);
        source.pitch = Pitch + Spread(PitchRandom);
        source.spatialBlend = SpatialBlend;
        source.reverbZoneMix = ReverbMix;
        source.dopplerLevel = Doppler;
        source.minDistance *= falloff;
        source.maxDistance *= falloff;
        // A low-pass logic on the prefab takes the volume and falloff just set as its own.
        AudioLowPassLogic lowPass = holder.GetComponent<AudioLowPassLogic>();
        if (lowPass != null)
        {
            lowPass.Fetch = true;
            lowPass.Setup();
        }
        source.Play(false);
        Console.WriteLine($"[Sound] {clip.name} at ({position.x:F2}, {position.y:F2}, {position.z:F2})");

        float pitch = Math.Max(0.01f, Math.Abs(source.pitch));
        UnityEngine.Object.Destroy(holder, clip.length / pitch + 0.1f);
        return source;
    }

    static float Spread(float range) => range == 0f ? 0f : ((float)Pick.NextDouble() * 2f - 1f) * range;

    static bool OnScreen(Vector3 position)
    {
        Camera camera = Camera.main;
        if (camera == null) return true;
        Vector3 viewport = camera.WorldToViewportPoint(position);
        return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
    }
}

// The floor materials: which surface is which, and the footstep sounds of each.
public partial class Materials : MonoBehaviour
{
    public static Materials Instance;

    public enum Type
    {
        Normal,
    }

    public enum SoundType
    {
        Light,
        Medium,
        Heavy,
    }

    public List<MaterialPreset> MaterialList = new();

    // The layers a footstep's floor is looked for on.
    public LayerMask LayerMask;

    void Awake()
    {
        Instance = this;
    }
}

public partial class MaterialPreset : ScriptableObject
{
    public Materials.Type Type;
    public Sound FootstepLight;
    public Sound FootstepMedium;
    public Sound FootstepHeavy;
}

// Marks a collider's surface as one of the materials.
public partial class MaterialSurface : MonoBehaviour
{
    public Materials.Type Type;
}
