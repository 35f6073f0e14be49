/*
 * A table of sound-effect settings keyed by SfxCueId, plus a standalone playback spec for
 * embedding in other data. Each item carries a main clip and/or extra layered clips, a volume, a
 * pitch range and a limit on how many can play at once. The spec normalizes its values when they
 * are read, while the catalog normalizes its serialized entries when they are edited. The catalog
 * then builds a lazy lookup array indexed by the cue's integer value, so TryGetEntry is a bounds
 * check plus one array read instead of a search.
 */
using System;
using UnityEngine;
using Game.Systems;

namespace Game.Data
{
    [Serializable]
    public struct SfxPlaybackSpec
    {
        public AudioClip clip;
        public AudioClip[] layers;

        [Range(0f, 3f)]
        public float volume;

        [Range(0.25f, 2f)]
        public float pitchMin;

        [Range(0.25f, 2f)]
        public float pitchMax;

        [Min(1)]
        public int maxSimultaneous;

        /// <summary>
        /// True when the main clip is set or any slot in layers is non-null; a layers array of only
        /// null slots counts as not configured.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                if (clip != null)
                {
                    return true;
                }

                if (layers == null)
                {
                    return false;
                }

                for (int i = 0; i < layers.Length; i++)
                {
                    if (layers[i] != null)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// A volume of zero or less is read as unset and becomes 1, so a default-constructed spec
        /// plays at full volume rather than silently.
        /// </summary>
        public float ResolvedVolume => Mathf.Clamp(volume <= 0f ? 1f : volume, 0f, 3f);

        public float ResolvedPitchMin => Mathf.Clamp(pitchMin <= 0f ? 1f : pitchMin, 0.25f, 2f);

        /// <summary>
        /// An unset pitchMax follows the resolved minimum: with pitchMin 0 and pitchMax 0, both
        /// resolve to 1. This property does not reorder the two values.
        /// </summary>
        public float ResolvedPitchMax => Mathf.Clamp(pitchMax <= 0f ? ResolvedPitchMin : pitchMax, 0.25f, 2f);

        public int ResolvedMaxSimultaneous => Mathf.Max(1, maxSimultaneous);
    }

    [CreateAssetMenu(fileName = "SfxCatalog", menuName = "Game/SFX Catalog")]
    public sealed class SfxCatalog : ScriptableObject
    {
        [SerializeField] private Entry[] entries = Array.Empty<Entry>();

        /// <summary>
        /// Private fields without SerializeField, so Unity does not save them; the cache starts
        /// unbuilt on every load, and cacheReady false marks it for rebuilding.
        /// </summary>
        private Entry[] cache;
        private bool cacheReady;

        public Entry[] Entries => entries;

        /// <summary>
        /// Returns false when the cue's integer value is 0 or less, lies beyond the cache, or
        /// points to an empty slot whose default cue does not match, or when the matched entry has
        /// no clip. In the in-range case, entry holds the cache slot even when the result is false.
        /// </summary>
        public bool TryGetEntry(SfxCueId cue, out Entry entry)
        {
            EnsureCache();

            int index = (int)cue;
            if (index > 0 && cache != null && index < cache.Length)
            {
                entry = cache[index];
                return entry.cue == cue && HasAnyClip(entry);
            }

            entry = default;
            return false;
        }

        /// <summary>
        /// The same clip-or-any-layer test as SfxPlaybackSpec.IsConfigured, but for catalog
        /// entries.
        /// </summary>
        public static bool HasAnyClip(Entry entry)
        {
            if (entry.clip != null)
            {
                return true;
            }

            if (entry.layers == null)
            {
                return false;
            }

            for (int i = 0; i < entry.layers.Length; i++)
            {
                if (entry.layers[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        [Serializable]
        public struct Entry
        {
            public SfxCueId cue;
            public AudioClip clip;
            public AudioClip[] layers;

            [Range(0f, 3f)]
            public float volume;

            [Range(0.25f, 2f)]
            public float pitchMin;

            [Range(0.25f, 2f)]
            public float pitchMax;

            [Min(1)]
            public int maxSimultaneous;
        }

        /// <summary>
        /// Unity calls this in the editor when the asset is loaded or edited. It marks the cache
        /// stale so lookups pick up the new entries, then normalizes each entry with the same
        /// defaults the playback spec applies when reading its values.
        /// </summary>
        private void OnValidate()
        {
            cacheReady = false;
            if (entries == null)
            {
                return;
            }

            for (int i = 0; i < entries.Length; i++)
            {
                // Entries whose cue is None are left untouched; EnsureCache skips entries whose
                // cue value is 0 or less.
                if (entries[i].cue == SfxCueId.None)
                {
                    continue;
                }

                // Zero or negative means unset: volume becomes 1, pitchMin becomes 1, and pitchMax
                // copies pitchMin.
                entries[i].volume = Mathf.Clamp(entries[i].volume <= 0f ? 1f : entries[i].volume, 0f, 3f);
                entries[i].pitchMin = Mathf.Clamp(entries[i].pitchMin <= 0f ? 1f : entries[i].pitchMin, 0.25f, 2f);
                entries[i].pitchMax = Mathf.Clamp(entries[i].pitchMax <= 0f ? entries[i].pitchMin : entries[i].pitchMax, 0.25f, 2f);
                // A reversed range is swapped, so pitchMin 1.5 with pitchMax 0.8 is stored as 0.8
                // and 1.5.
                if (entries[i].pitchMax < entries[i].pitchMin)
                {
                    (entries[i].pitchMin, entries[i].pitchMax) = (entries[i].pitchMax, entries[i].pitchMin);
                }

                entries[i].maxSimultaneous = Mathf.Max(1, entries[i].maxSimultaneous);
            }
        }

        /// <summary>
        /// Builds the cue-indexed array once and reuses it until OnValidate clears cacheReady.
        /// </summary>
        private void EnsureCache()
        {
            if (cacheReady)
            {
                return;
            }

            // The length starts at 1 and becomes the largest cue value plus one. For example,
            // entries with cue values 3 and 7 give a length of 8, with slots 0, 1, 2, 4, 5 and 6
            // left at their defaults.
            int maxIndex = 1;
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    int idx = (int)entries[i].cue;
                    if (idx >= maxIndex)
                    {
                        maxIndex = idx + 1;
                    }
                }
            }

            // The old array is reused when its length already fits, so it is cleared first to
            // remove entries whose cues are gone.
            if (cache == null || cache.Length != maxIndex)
            {
                cache = new Entry[maxIndex];
            }

            for (int i = 0; i < cache.Length; i++)
            {
                cache[i] = default;
            }

            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    int idx = (int)entries[i].cue;
                    // When two entries share a cue, the later one in the array overwrites the
                    // earlier one in its slot.
                    if (idx > 0 && idx < cache.Length)
                    {
                        cache[idx] = entries[i];
                    }
                }
            }

            cacheReady = true;
        }
    }
}
