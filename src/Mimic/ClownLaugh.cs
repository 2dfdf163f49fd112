using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace evderix.Mimic
{
    /// <summary>
    ///     A clown laugh taken from the game's own clips: found by name among
    ///     the loaded clips, or else in the sounds of the enemy prefabs that
    ///     load from Resources.
    /// </summary>
    static class ClownLaugh
    {
        // The candidates, in priority order.
        static readonly string[] Names =
        {
            "enemy bomb thrower - head laughing loop",
            "clown warning vo1",
            "clown warning vo2",
            "item revive item vo laugh01",
            "item revive item vo laugh02",
            "item revive item vo laugh03",
        };

        // The one played whenever it is found.
        static readonly string Chosen = "enemy bomb thrower - head laughing loop";

        static readonly List<Found> FoundList = new List<Found>();
        static readonly List<AudioClip> CandidateClips = new List<AudioClip>();
        /// <summary>
        /// Set when a lookup found every name or could search the enemy prefabs; a lookup without
        /// an enemy director is repeated.
        /// </summary>
        static bool _resolved;

        const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The clip that is played, or null when none was found.
        /// </summary>
        public static AudioClip Clip => Pick()?.Clip;

        /// <summary>
        /// Every candidate that resolved, in priority order.
        /// </summary>
        public static IReadOnlyList<AudioClip> Candidates { get { Resolve(); return CandidateClips; } }

        /// <summary>
        /// Looks the candidates up again unless every one found before is still alive
        /// and the last lookup was complete.
        /// </summary>
        public static void Resolve()
        {
            // Any destroyed candidate discards the whole list.
            if (_resolved)
            {
                bool anyDestroyed = false;
                foreach (var f in FoundList) if (f.Clip == null) anyDestroyed = true;
                if (!anyDestroyed) return;
            }
            FoundList.Clear();
            CandidateClips.Clear();

            var byName = new Dictionary<string, Found>();
            // FindObjectsOfTypeAll also returns clips not in any scene; duplicates by name keep
            // the first seen.
            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (clip == null) continue;
                // Clips found here have no source Sound, so they play with default settings.
                if (Array.IndexOf(Names, clip.name) < 0 || byName.ContainsKey(clip.name)) continue;
                byName[clip.name] = new Found(clip, null, "");
            }

            // The enemy prefabs are searched while candidates are missing; without an
            // enemy director the lookup is tried again next time.
            bool searching = true;
            // The prefabs are searched only while a name is missing and the chosen clip is not
            // found yet.
            if (byName.Count < Names.Length && (Chosen == null || !byName.ContainsKey(Chosen)))
                searching = SearchEnemyPrefabs(byName) >= 0;
            _resolved = byName.Count == Names.Length || searching;

            foreach (string name in Names)
            {
                if (!byName.TryGetValue(name, out Found found)) continue;
                FoundList.Add(found);
                CandidateClips.Add(found.Clip);
            }
        }

        /// <summary>
        /// Plays the picked laugh at <paramref name="position"/>, if one was found.
        /// </summary>
        public static void PlayAt(Vector3 position)
        {
            Found found = Pick();
            if (found == null) return;
            Play(found, position);
        }

        static Found Pick()
        {
            Resolve();
            // The chosen clip wins; else the first live candidate in priority order is used.
            if (Chosen != null)
                foreach (Found found in FoundList)
                    if (found.Clip != null && found.Clip.name == Chosen) return found;
            foreach (Found found in FoundList)
                if (found.Clip != null) return found;
            return null;
        }

        /// <summary>
        /// Plays the clip once, with the settings of the sound it was found in.
        /// </summary>
        static void Play(Found found, Vector3 position)
        {
            // Without an AudioManager nothing plays.
            if (AudioManager.instance == null) return;
            var sound = new Sound();
            var from = found.From;
            if (from != null)
            {
                // Only the falloff types carry over; anything else plays as the default type.
                sound.Type = from.Type is AudioManager.AudioType.HighFalloff or AudioManager.AudioType.LowFalloff
                    or AudioManager.AudioType.HigherFalloff or AudioManager.AudioType.Attack ? from.Type : AudioManager.AudioType.Default;
                sound.Volume = from.Volume;
                sound.Pitch = from.Pitch;
                sound.ReverbMix = from.ReverbMix;
                sound.Doppler = from.Doppler;
                sound.FalloffMultiplier = from.FalloffMultiplier;
                sound.OffscreenVolume = from.OffscreenVolume;
                sound.OffscreenFalloff = from.OffscreenFalloff;
            }
            sound.Sounds = new[] { found.Clip };
            // Random pitch would read as a burn rather than a laugh.
            sound.PitchRandom = 0f;
            sound.VolumeRandom = 0f;
            // Heard from where it is, not in the head.
            sound.SpatialBlend = 1f;
            AudioSource played = sound.Play(position, 1f, 1f, 1f, 1f);
            // The clip is a loop in one of the candidates, so looping is turned off to play once.
            if (played != null) played.loop = false;
        }

        // Searches every enemy prefab that loads from Resources, each once; stops as soon
        // as all candidates or the chosen one are found. -1 without an enemy director.
        static int SearchEnemyPrefabs(Dictionary<string, Found> byName)
        {
            EnemyDirector director = EnemyDirector.instance;
            if (director == null) return -1;

            var seen = new HashSet<GameObject>();
            int count = 0;
            foreach (List<EnemySetup> list in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
            {
                if (list == null) continue;
                foreach (EnemySetup setup in list)
                {
                    if (setup == null || setup.spawnObjects == null) continue;
                    foreach (PrefabRef prefab in setup.spawnObjects)
                    {
                        // Only prefabs loaded by resource path are searched; bundled ones and
                        // empty paths are skipped.
                        if (prefab == null || prefab.Bundle != null || string.IsNullOrEmpty(prefab.ResourcePath)) continue;
                        GameObject obj = Resources.Load<GameObject>(prefab.ResourcePath);
                        // The seen set stops a prefab listed in several difficulty lists from
                        // being searched twice.
                        if (obj == null || !seen.Add(obj)) continue;
                        count++;
                        SearchObject(obj, byName);
                        // Searching stops early once every name or the chosen clip is found.
                        if (byName.Count == Names.Length || Chosen != null && byName.ContainsKey(Chosen)) return count;
                    }
                }
            }
            return count;
        }

        static void SearchObject(GameObject prefab, Dictionary<string, Found> byName)
        {
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                if (component is AudioSource source) { Take(source.clip, null, prefab.name, byName); continue; }
                if (!(component is MonoBehaviour)) continue;
                // Fields are read per type down to MonoBehaviour with DeclaredOnly, so inherited
                // private fields are reached too.
                for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | FieldFlags))
                    {
                        Type fieldType = field.FieldType;
                        if (fieldType != typeof(Sound) && fieldType != typeof(AudioClip) && fieldType != typeof(AudioClip[])) continue;
                        string where = "";
                        if (fieldType == typeof(Sound))
                        {
                            if (field.GetValue(component) is Sound sound && sound.Sounds != null)
                                foreach (AudioClip clip in sound.Sounds) Take(clip, sound, where, byName);
                        }
                        else if (fieldType == typeof(AudioClip)) Take(field.GetValue(component) as AudioClip, null, where, byName);
                        else if (field.GetValue(component) is AudioClip[] clips) foreach (AudioClip clip in clips) Take(clip, null, where, byName);
                    }
                }
            }
        }

        static void Take(AudioClip clip, Sound from, string where, Dictionary<string, Found> byName)
        {
            // The first clip found for a name is kept, so search order sets which source Sound is
            // used.
            if (clip == null || Array.IndexOf(Names, clip.name) < 0 || byName.ContainsKey(clip.name)) return;
            byName[clip.name] = new Found(clip, from, "");
        }

        sealed class Found
        {
            public readonly AudioClip Clip;
            public readonly Sound From;
            public readonly string Where;

            public Found(AudioClip clip, Sound from, string where)
            {
                Clip = clip;
                From = from;
                Where = where;
            }
        }
    }
}
