/*
 * Plays sound effects and voice lines through static Play and PlayVoice calls, which find or
 * create a single persistent director on first use. Cues are looked up in a catalog loaded from
 * Resources when none is assigned, with a fixed clip per cue as fallback, while specs carry their
 * own clips. Each play takes a pooled AudioSource in round-robin order, sets its pitch and master
 * volume, and fires the clip and layers as one-shots. Simultaneous copies are capped per cue or
 * per clip, and an optional fallback AudioListener is switched by how many listeners the scene
 * has.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Systems
{
    // Plays semantic SFX cues through a small reusable AudioSource pool.
    public sealed class SfxDirector : MonoBehaviour
    {
        private const string CatalogResourcePath = "SFX/SfxCatalog_Prototype";
        private const float DefaultVolume = 0.75f;
        /// <summary>
        /// Upper clamp for every final one-shot volume, and the multiplier applied to voice volumes
        /// before that clamp.
        /// </summary>
        private const float VoiceVolumeScale = 3f;
        private const int DefaultSourceCount = 16;
        private const int DefaultVoiceSourceCount = 2;

        /// <summary>
        /// The one director behind the static entry points; a duplicate destroys its own component
        /// in Awake.
        /// </summary>
        private static SfxDirector instance;
        /// <summary>
        /// Set on quit so late Play calls during teardown return instead of creating a new
        /// director.
        /// </summary>
        private static bool shuttingDown;

        [SerializeField]
        [Range(0f, 1f)]
        private float masterVolume = DefaultVolume;

        [SerializeField]
        [Min(1)]
        private int sourceCount = DefaultSourceCount;

        [SerializeField]
        [Min(1)]
        private int voiceSourceCount = DefaultVoiceSourceCount;

        [SerializeField]
        private Game.Data.SfxCatalog catalog;

        [SerializeField]
        private bool useFallbackAudioListener;

        private AudioSource[] sources;
        private SfxCueId[] sourceCues;
        private AudioSource[] voiceSources;
        private AudioListener fallbackListener;
        private int sourceCursor;
        private int voiceSourceCursor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // Clears the quit flag before the first scene loads; static fields keep their values
            // across play sessions when the editor skips domain reload.
            shuttingDown = false;
        }

        public static void Play(SfxCueId cue)
        {
            Play(cue, 1f);
        }

        /// <summary>
        /// Returns silently when no director can be obtained, as after quitting.
        /// </summary>
        public static void Play(SfxCueId cue, float volumeScale)
        {
            var director = EnsureInstance();
            if (director == null)
            {
                return;
            }

            director.PlayInternal(cue, volumeScale);
        }

        public static void Play(Game.Data.SfxPlaybackSpec spec)
        {
            Play(spec, 1f);
        }

        /// <summary>
        /// An unconfigured spec returns before any director is looked up or created.
        /// </summary>
        public static void Play(Game.Data.SfxPlaybackSpec spec, float volumeScale)
        {
            if (!spec.IsConfigured)
            {
                return;
            }

            var director = EnsureInstance();
            if (director == null)
            {
                return;
            }

            director.PlaySpecInternal(spec, volumeScale, false);
        }

        public static void PlayVoice(Game.Data.SfxPlaybackSpec spec)
        {
            PlayVoice(spec, 1f);
        }

        /// <summary>
        /// Voice lines use a separate pool, so they never take a source from the SFX pool.
        /// </summary>
        public static void PlayVoice(Game.Data.SfxPlaybackSpec spec, float volumeScale)
        {
            if (!spec.IsConfigured)
            {
                return;
            }

            var director = EnsureInstance();
            if (director == null)
            {
                return;
            }

            director.PlayVoiceSpecInternal(spec, volumeScale);
        }

        /// <summary>
        /// Looks in order at the cached instance, any SfxDirector already loaded, then a new
        /// GameObject whose Awake builds the pools; returns null once quitting.
        /// </summary>
        private static SfxDirector EnsureInstance()
        {
            if (shuttingDown)
            {
                return null;
            }

            if (instance != null)
            {
                return instance;
            }

            instance = FindFirstObjectByType<SfxDirector>();
            if (instance != null)
            {
                return instance;
            }

            var directorObject = new GameObject("SfxDirector");
            instance = directorObject.AddComponent<SfxDirector>();
            return instance;
        }

        /// <summary>
        /// A duplicate removes only its component and keeps its GameObject. The first one loads
        /// settings and the catalog, builds both pools, survives scene loads and rechecks the
        /// fallback listener on each load.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }

            instance = this;
            GameSettingsState.LoadIfNeeded();
            LoadCatalogIfNeeded();
            SetupSources();
            SetupVoiceSources();
            SetupFallbackListener();
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += OnSceneLoaded;
            RefreshFallbackListenerState();
        }

        private void OnDestroy()
        {
            // Only the registered instance unsubscribes and clears the static, so destroying a
            // duplicate leaves the live director intact.
            if (instance == this)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                instance = null;
            }
        }

        private void OnApplicationQuit()
        {
            shuttingDown = true;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            RefreshFallbackListenerState();
        }

        private void LoadCatalogIfNeeded()
        {
            if (catalog == null)
            {
                catalog = Resources.Load<Game.Data.SfxCatalog>(CatalogResourcePath);
            }
        }

        /// <summary>
        /// Reuses AudioSources already on the GameObject before adding new ones. Example: with 3
        /// existing and sourceCount 16, indices 0 to 2 are reused and 13 are added. Every cue tag
        /// starts as None.
        /// </summary>
        private void SetupSources()
        {
            var count = Mathf.Max(1, sourceCount);
            sources = new AudioSource[count];
            sourceCues = new SfxCueId[count];
            var existingSources = GetComponents<AudioSource>();
            for (var i = 0; i < count; i += 1)
            {
                var source = i < existingSources.Length
                    ? existingSources[i]
                    : gameObject.AddComponent<AudioSource>();
                ConfigureSource(source);
                sources[i] = source;
                sourceCues[i] = SfxCueId.None;
            }
        }

        private void SetupVoiceSources()
        {
            var count = Mathf.Max(1, voiceSourceCount);
            voiceSources = new AudioSource[count];
            var existingSources = GetComponents<AudioSource>();
            // Voice sources take existing AudioSources past those the SFX pool used; after
            // SetupSources has added its sources, 16 SFX sources and no extras mean both voice
            // sources are added new.
            var nextSourceIndex = sources != null ? sources.Length : 0;
            for (var i = 0; i < count; i += 1)
            {
                var sourceIndex = nextSourceIndex + i;
                var source = sourceIndex < existingSources.Length
                    ? existingSources[sourceIndex]
                    : gameObject.AddComponent<AudioSource>();
                ConfigureSource(source);
                voiceSources[i] = source;
            }
        }

        /// <summary>
        /// Non-looping 2D playback at unit volume and pitch; each play overwrites volume and pitch
        /// afterwards.
        /// </summary>
        private static void ConfigureSource(AudioSource source)
        {
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            source.volume = 1f;
            source.pitch = 1f;
        }

        private void SetupFallbackListener()
        {
            if (!useFallbackAudioListener)
            {
                return;
            }

            fallbackListener = GetComponent<AudioListener>();
            if (fallbackListener == null)
            {
                fallbackListener = gameObject.AddComponent<AudioListener>();
            }
        }

        private void RefreshFallbackListenerState()
        {
            if (fallbackListener == null)
            {
                return;
            }

            var listeners = FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            // Enables the fallback listener only when the search finds at most one listener on
            // active objects.
            fallbackListener.enabled = listeners == null || listeners.Length <= 1;
        }

        /// <summary>
        /// Catalog values of zero or below fall back: volume 1, pitch 1, and pitchMax takes
        /// pitchMin. Without a catalog entry a cue allows 4 copies and uses its fallback clip.
        /// </summary>
        private void PlayInternal(SfxCueId cue, float volumeScale)
        {
            if (cue == SfxCueId.None || sources == null || sources.Length == 0)
            {
                return;
            }

            float configuredVolume;
            float pitchMin;
            float pitchMax;
            int maxSimultaneous;
            Game.Data.SfxCatalog.Entry entry;

            entry = default;
            var hasEntry = catalog != null && catalog.TryGetEntry(cue, out entry);
            if (hasEntry)
            {
                configuredVolume = entry.volume <= 0f ? 1f : entry.volume;
                pitchMin = entry.pitchMin <= 0f ? 1f : entry.pitchMin;
                pitchMax = entry.pitchMax <= 0f ? pitchMin : entry.pitchMax;
                maxSimultaneous = Mathf.Max(1, entry.maxSimultaneous);
            }
            else
            {
                configuredVolume = 1f;
                pitchMin = 1f;
                pitchMax = 1f;
                maxSimultaneous = 4;
            }

            // Counts only sources still playing with this cue tag; with maxSimultaneous 2 and two
            // copies playing, a third call is skipped.
            if (CountPlayingCue(cue) >= maxSimultaneous)
            {
                return;
            }

            var source = AcquireSource(out var sourceIndex);
            if (source == null)
            {
                return;
            }

            // Stopping matters when every source was busy and AcquireSource returned one still
            // playing; tagging here lets the next count see this cue.
            source.Stop();
            sourceCues[sourceIndex] = cue;
            // Master and settings volume go on the source and the cue volume goes into each
            // one-shot, so the two multiply.
            source.volume = ResolveMasterVolume();
            source.pitch = pitchMax > pitchMin ? Random.Range(pitchMin, pitchMax) : pitchMin;

            // Example: entry volume 0.8 with volumeScale 2 gives 1.6, under the cap of 3, so SFX
            // one-shots may exceed 1.
            var finalVolume = Mathf.Clamp(configuredVolume * volumeScale, 0f, VoiceVolumeScale);
            var played = hasEntry
                ? PlayEntryLayers(source, entry, finalVolume)
                : PlayFallback(source, cue, finalVolume);

            // Clears the tag when nothing played, so the idle source does not count against the
            // cue's limit.
            if (!played)
            {
                sourceCues[sourceIndex] = SfxCueId.None;
            }
        }

        /// <summary>
        /// Fires the main clip and every non-null layer together as one-shots on one source.
        /// source.clip records the first clip fired, which CountPlayingClip compares against.
        /// </summary>
        private static bool PlayEntryLayers(
            AudioSource source,
            Game.Data.SfxCatalog.Entry entry,
            float volume)
        {
            var played = false;
            if (entry.clip != null)
            {
                source.clip = entry.clip;
                source.PlayOneShot(entry.clip, volume);
                played = true;
            }

            var layers = entry.layers;
            if (layers != null)
            {
                for (var i = 0; i < layers.Length; i += 1)
                {
                    var layer = layers[i];
                    if (layer == null)
                    {
                        continue;
                    }

                    if (!played)
                    {
                        source.clip = layer;
                    }

                    source.PlayOneShot(layer, volume);
                    played = true;
                }
            }

            return played;
        }

        /// <summary>
        /// Spec plays are limited per primary clip rather than per cue, and clear the source's cue
        /// tag so they never count toward a cue's limit.
        /// </summary>
        private void PlaySpecInternal(Game.Data.SfxPlaybackSpec spec, float volumeScale, bool useVoiceVolume)
        {
            if (sources == null || sources.Length == 0)
            {
                return;
            }

            var primaryClip = ResolvePrimaryClip(spec.clip, spec.layers);
            if (primaryClip == null || CountPlayingClip(primaryClip) >= spec.ResolvedMaxSimultaneous)
            {
                return;
            }

            var source = AcquireSource(out var sourceIndex);
            if (source == null)
            {
                return;
            }

            var pitchMin = spec.ResolvedPitchMin;
            var pitchMax = spec.ResolvedPitchMax;
            // Reversed bounds are swapped: min 1.2 and max 0.9 become a range of 0.9 to 1.2.
            if (pitchMax < pitchMin)
            {
                var swap = pitchMax;
                pitchMax = pitchMin;
                pitchMin = swap;
            }

            source.Stop();
            sourceCues[sourceIndex] = SfxCueId.None;
            source.clip = primaryClip;
            source.volume = ResolveMasterVolume(useVoiceVolume);
            source.pitch = pitchMax > pitchMin ? Random.Range(pitchMin, pitchMax) : pitchMin;

            // Example: spec volume 0.5 with volumeScale 1 gives 1.5 when voice volume is used and
            // 0.5 otherwise, both under the cap of 3.
            var finalVolume = Mathf.Clamp(spec.ResolvedVolume * volumeScale * (useVoiceVolume ? VoiceVolumeScale : 1f), 0f, VoiceVolumeScale);
            PlaySpecLayers(source, spec, finalVolume);
        }

        /// <summary>
        /// Mirrors the spec path on the voice pool, counting copies only among voice sources and
        /// always using the voice setting and the 3x scale.
        /// </summary>
        private void PlayVoiceSpecInternal(Game.Data.SfxPlaybackSpec spec, float volumeScale)
        {
            if (voiceSources == null || voiceSources.Length == 0)
            {
                return;
            }

            var primaryClip = ResolvePrimaryClip(spec.clip, spec.layers);
            if (primaryClip == null || CountPlayingVoiceClip(primaryClip) >= spec.ResolvedMaxSimultaneous)
            {
                return;
            }

            var source = AcquireVoiceSource();
            if (source == null)
            {
                return;
            }

            var pitchMin = spec.ResolvedPitchMin;
            var pitchMax = spec.ResolvedPitchMax;
            if (pitchMax < pitchMin)
            {
                var swap = pitchMax;
                pitchMax = pitchMin;
                pitchMin = swap;
            }

            source.Stop();
            source.clip = primaryClip;
            source.volume = ResolveMasterVolume(true);
            source.pitch = pitchMax > pitchMin ? Random.Range(pitchMin, pitchMax) : pitchMin;

            // Example: ResolvedVolume 0.4 gives 1.2; any spec volume of 1 or more at volumeScale 1
            // reaches the cap of 3.
            var finalVolume = Mathf.Clamp(spec.ResolvedVolume * volumeScale * VoiceVolumeScale, 0f, VoiceVolumeScale);
            PlaySpecLayers(source, spec, finalVolume);
        }

        /// <summary>
        /// Both factors are clamped to 0..1, so the product stays there too; master 0.75 and
        /// settings 0.5 give 0.375.
        /// </summary>
        private float ResolveMasterVolume()
        {
            return Mathf.Clamp01(masterVolume) * Mathf.Clamp01(GameSettingsState.SfxVolume);
        }

        private float ResolveMasterVolume(bool useVoiceVolume)
        {
            var settingsVolume = useVoiceVolume ? GameSettingsState.VoiceVolume : GameSettingsState.SfxVolume;

            return Mathf.Clamp01(masterVolume) *
                   Mathf.Clamp01(settingsVolume);
        }

        /// <summary>
        /// The main clip wins, else the first non-null layer; null means there is nothing to play
        /// or count.
        /// </summary>
        private static AudioClip ResolvePrimaryClip(AudioClip clip, AudioClip[] layers)
        {
            if (clip != null)
            {
                return clip;
            }

            if (layers == null)
            {
                return null;
            }

            for (var i = 0; i < layers.Length; i += 1)
            {
                if (layers[i] != null)
                {
                    return layers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike PlayEntryLayers, it leaves source.clip alone; the caller has already set it to
        /// the primary clip.
        /// </summary>
        private static void PlaySpecLayers(AudioSource source, Game.Data.SfxPlaybackSpec spec, float volume)
        {
            if (spec.clip != null)
            {
                source.PlayOneShot(spec.clip, volume);
            }

            var layers = spec.layers;
            if (layers == null)
            {
                return;
            }

            for (var i = 0; i < layers.Length; i += 1)
            {
                var layer = layers[i];
                if (layer != null)
                {
                    source.PlayOneShot(layer, volume);
                }
            }
        }

        private static bool PlayFallback(AudioSource source, SfxCueId cue, float volume)
        {
            var clip = LoadFallbackClip(cue);
            if (clip == null)
            {
                return false;
            }

            source.clip = clip;
            source.PlayOneShot(clip, volume);
            return true;
        }

        /// <summary>
        /// A source counts only while playing and still tagged with the cue; spec plays clear the
        /// tag when they take a source.
        /// </summary>
        private int CountPlayingCue(SfxCueId cue)
        {
            var count = 0;
            for (var i = 0; i < sources.Length; i += 1)
            {
                var source = sources[i];
                if (source != null && source.isPlaying && sourceCues != null && sourceCues[i] == cue)
                {
                    count += 1;
                }
            }

            return count;
        }

        private int CountPlayingClip(AudioClip clip)
        {
            var count = 0;
            for (var i = 0; i < sources.Length; i += 1)
            {
                var source = sources[i];
                if (source != null && source.isPlaying && source.clip == clip)
                {
                    count += 1;
                }
            }

            return count;
        }

        private int CountPlayingVoiceClip(AudioClip clip)
        {
            var count = 0;
            for (var i = 0; i < voiceSources.Length; i += 1)
            {
                var source = voiceSources[i];
                if (source != null && source.isPlaying && source.clip == clip)
                {
                    count += 1;
                }
            }

            return count;
        }

        /// <summary>
        /// Searches from the cursor for an idle source and moves the cursor past it; when all are
        /// busy it hands back the cursor's source, which the caller stops. Example: 4 sources,
        /// cursor 2, only source 0 idle: checks 2, 3, 0, returns 0 and sets the cursor to 1.
        /// </summary>
        private AudioSource AcquireSource(out int sourceIndex)
        {
            for (var i = 0; i < sources.Length; i += 1)
            {
                var index = (sourceCursor + i) % sources.Length;
                var source = sources[index];
                if (source != null && !source.isPlaying)
                {
                    sourceCursor = (index + 1) % sources.Length;
                    sourceIndex = index;
                    return source;
                }
            }

            sourceIndex = sourceCursor;
            var fallbackSource = sources[sourceIndex];
            sourceCursor = (sourceCursor + 1) % sources.Length;
            return fallbackSource;
        }

        /// <summary>
        /// Same round-robin search as AcquireSource, over the voice pool and without reporting an
        /// index.
        /// </summary>
        private AudioSource AcquireVoiceSource()
        {
            for (var i = 0; i < voiceSources.Length; i += 1)
            {
                var index = (voiceSourceCursor + i) % voiceSources.Length;
                var source = voiceSources[index];
                if (source != null && !source.isPlaying)
                {
                    voiceSourceCursor = (index + 1) % voiceSources.Length;
                    return source;
                }
            }

            var fallbackSource = voiceSources[voiceSourceCursor];
            voiceSourceCursor = (voiceSourceCursor + 1) % voiceSources.Length;
            return fallbackSource;
        }

        /// <summary>
        /// Loads from Resources on every call; cues with no case return null, so PlayInternal plays
        /// nothing. EnemyDamage and BossDefeat reuse the clips of BossDamage and PlayerHit.
        /// </summary>
        private static AudioClip LoadFallbackClip(SfxCueId cue)
        {
            switch (cue)
            {
                case SfxCueId.PlayerShot:
                    return Resources.Load<AudioClip>("SFX/Kenney/PlayerShot_laserSmall_000");
                case SfxCueId.PlayerHit:
                    return Resources.Load<AudioClip>("SFX/Kenney/PlayerHit_explosionCrunch_000");
                case SfxCueId.PlayerHitStart:
                    return Resources.Load<AudioClip>("SFX/Onjin/HitStart_Pishi");
                case SfxCueId.PlayerRevive:
                    return Resources.Load<AudioClip>("SFX/Kenney/PlayerRevive_forceField_001");
                case SfxCueId.PlayerGraze:
                    return Resources.Load<AudioClip>("SFX/Kenney/PlayerGraze_forceField_002");
                case SfxCueId.IaiChargeStart:
                    return Resources.Load<AudioClip>("SFX/Kenney/IaiChargeStart_thrusterFire_000");
                case SfxCueId.IaiGaugeMax:
                    return Resources.Load<AudioClip>("SFX/Kenney/IaiGaugeMax_forceField_004");
                case SfxCueId.IaiRelease:
                    return Resources.Load<AudioClip>("SFX/Kenney/IaiRelease_laserLarge_004");
                case SfxCueId.BombUse:
                    return Resources.Load<AudioClip>("SFX/Kenney/BombUse_lowFrequency_explosion_001");
                case SfxCueId.BossBarrierHit:
                    return Resources.Load<AudioClip>("SFX/Kenney/BossBarrierHit_forceField_000");
                case SfxCueId.BossDamage:
                    return Resources.Load<AudioClip>("SFX/Kenney/BossDamage_impactMetal_002");
                case SfxCueId.EnemyDamage:
                    return Resources.Load<AudioClip>("SFX/Kenney/BossDamage_impactMetal_002");
                case SfxCueId.BossBulletFire:
                    return Resources.Load<AudioClip>("SFX/Kenney/BossBulletFire_laserRetro_001");
                case SfxCueId.ButtonHover:
                    return Resources.Load<AudioClip>("SFX/Kenney/ButtonHover_select_003");
                case SfxCueId.ButtonSubmit:
                    return Resources.Load<AudioClip>("SFX/Kenney/ButtonSubmit_confirmation_001");
                case SfxCueId.EventLineNext:
                    return Resources.Load<AudioClip>("SFX/Kenney/EventLineNext_click_002");
                case SfxCueId.BossDefeat:
                    return Resources.Load<AudioClip>("SFX/Kenney/PlayerHit_explosionCrunch_000");
                case SfxCueId.SpellCardStart:
                    return Resources.Load<AudioClip>("SFX/KoukaonLabo/SlowBooon");
            }

            return null;
        }
    }
}
