/*
 * Plays looping background music for the whole game from one persistent component, picking a clip
 * per cue from serialized variant lists. It moves between clips either by crossfading or by fading
 * to silence, waiting out a gap and fading back in. Static entry points find or create the single
 * instance and only record a request. Update then applies the latest request, and each tick method
 * advances one timed stage in a fixed order. Two AudioSources swap active and inactive roles, and
 * each has a target volume that fades move toward. Each target is the inspector volume times the
 * user BGM setting times the selected variant's volume.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

namespace Game.Systems
{
    /// <summary>
    /// A single instance survives scene loads; Awake removes any extra component of this type, and
    /// the static methods route every call to the survivor.
    /// </summary>
    public sealed class BgmDirector : MonoBehaviour
    {
        /// <summary>
        /// Starting value for bgmVolume, the first of the three factors that ResolveCueTargetVolume
        /// multiplies.
        /// </summary>
        private const float DefaultVolume = 0.85f;
        /// <summary>
        /// Volume given to variants built by BuildDefaultSelection and to variants that
        /// SanitizeCueSelections finds uninitialized; also used when a cue has no selected variant.
        /// </summary>
        private const float DefaultVariantVolume = 1f;
        /// <summary>
        /// Fade length for generated default variants, and the fade used when a cue has no
        /// resolvable variant.
        /// </summary>
        private const float DefaultFadeSeconds = 0.35f;
        /// <summary>
        /// Fallback Resources paths returned by GetDefaultPath and used for default variants; B4 to
        /// B12 have no constant and resolve to an empty path.
        /// </summary>
        private const string CueA1DefaultPath = "BGMs/A1___Cobalt Arcade__";
        private const string CueB1DefaultPath = "BGMs/B1_Brass Undertow";
        private const string CueB2DefaultPath = "BGMs/B2_Dominant Circuitry";
        private const string CueB3DefaultPath = "BGMs/B2_Dominant Circuitry";
        private const string CueE1DefaultPath = "BGMs/E_Cobalt Reliquary";
        private const string CueE2DefaultPath = "BGMs/E_Cobalt Reliquary";
        private const string CueE3DefaultPath = "BGMs/E_Cobalt Reliquary";

        /// <summary>
        /// The one live director; set in Awake and by EnsureInstance, and read by every static
        /// entry point.
        /// </summary>
        private static BgmDirector instance;
        /// <summary>
        /// Set on application quit so that late static calls return without creating a new director
        /// during teardown.
        /// </summary>
        private static bool shuttingDown;

        [Header("BGM")]
        [SerializeField, Range(0f, 1f)] private float bgmVolume = DefaultVolume;
        /// <summary>
        /// When false, neither scene loads nor PlaySceneDefault queue a scene cue; PlayCue still
        /// works.
        /// </summary>
        [SerializeField] private bool autoPlaySceneDefault = true;
        /// <summary>
        /// Lets the director add and manage its own AudioListener, which is enabled only when no
        /// other active listener exists.
        /// </summary>
        [SerializeField] private bool useFallbackAudioListener = true;

        [Header("Cue Selection")]
        [SerializeField] private CueSelection[] cueSelections;

        [Header("Preload")]
        [SerializeField] private bool preloadSelectedCuePerRoleOnAwake = true;
        /// <summary>
        /// Also read by PlayInternal, so it governs LoadAudioData requests at play time as well as
        /// at preload.
        /// </summary>
        [SerializeField] private bool requestAudioDataLoadOnPreload = true;

        [Serializable]
        private struct CueSelection
        {
            public BgmCueId cue;
            [Min(0)] public int selectedIndex;
            public CueVariant[] variants;
        }

        [Serializable]
        private struct CueVariant
        {
            /// <summary>
            /// Used only for ordering in SortCueVariantsByLabel and as the name of generated
            /// defaults.
            /// </summary>
            public string label;
            /// <summary>
            /// A Resources.Load path, relative to a Resources folder and without extension; blank
            /// paths are dropped when selections are merged and fall back to the cue's default path
            /// at lookup.
            /// </summary>
            public string resourcePath;
            /// <summary>
            /// False means the volume was never set; SanitizeCueSelections then replaces it with 1
            /// instead of keeping the struct default of 0, which would play silently.
            /// </summary>
            [HideInInspector] public bool volumeInitialized;
            [Range(0f, 1f)] public float volume;
            /// <summary>
            /// Time the current music keeps playing after the request before any fade begins;
            /// TickQueuedTransition counts it down.
            /// </summary>
            [FormerlySerializedAs("startDelaySeconds"), Min(0f)] public float switchTimingDelaySeconds;
            /// <summary>
            /// When above zero, the switch fades the old track to silence, waits this many seconds,
            /// then fades the new one in, instead of crossfading.
            /// </summary>
            [Min(0f)] public float startDelaySeconds;
            /// <summary>
            /// Fade-in length used when this variant becomes the new track.
            /// </summary>
            [Min(0f)] public float fadeInSeconds;
            /// <summary>
            /// Read from the outgoing cue's variant, so it sets how long the previous track takes
            /// to fade when another cue replaces it.
            /// </summary>
            [Min(0f)] public float fadeOutSeconds;
        }

        /// <summary>
        /// Fixed references to the two sources; StopAllPlayback returns the roles to A active and B
        /// inactive.
        /// </summary>
        private AudioSource sourceA;
        private AudioSource sourceB;
        /// <summary>
        /// Roles swap at the end of each crossfade and in CollapseToDominantSource; the active
        /// source carries the current track, and the inactive one carries the incoming track during
        /// a crossfade.
        /// </summary>
        private AudioSource activeSource;
        private AudioSource inactiveSource;
        private AudioListener fallbackListener;

        /// <summary>
        /// Volume each source is heading for or holding; fades scale these values rather than the
        /// live volume, so AudioSource.volume can sit lower in the middle of a fade.
        /// </summary>
        private float activeSourceTargetVolume;
        private float inactiveSourceTargetVolume;

        /// <summary>
        /// Set as soon as a transition is accepted, before the audio actually changes.
        /// </summary>
        private BgmCueId currentCue = BgmCueId.None;
        /// <summary>
        /// Latest request from QueueCue; later requests in the same frame overwrite earlier ones
        /// until ProcessPendingCue consumes them.
        /// </summary>
        private BgmCueId pendingCue = BgmCueId.None;
        private bool pendingRestartIfSame;
        private bool hasPendingRequest;

        /// <summary>
        /// Crossfade state: the timer counts up from 0, and each side finishes when the timer
        /// reaches that side's own duration.
        /// </summary>
        private bool isCrossfading;
        private float crossfadeTimer;
        private float currentFadeInDuration;
        private float currentFadeOutDuration;

        /// <summary>
        /// Fade-to-silence stage of a switch that has a start delay.
        /// </summary>
        private bool isFadingOutToSilence;
        private float fadeOutToSilenceTimer;
        private float currentFadeOutToSilenceDuration;

        /// <summary>
        /// Fade-in stage that follows the silent gap.
        /// </summary>
        private bool isFadingInFromSilence;
        private float fadeInFromSilenceTimer;
        private float currentFadeInFromSilenceDuration;
        /// <summary>
        /// Counts down the variant's switch timing delay before the queued switch begins.
        /// </summary>
        private float pendingSwitchTimingDelayTimer;
        /// <summary>
        /// Counts down the silent gap; while it is above zero it also holds back
        /// TickQueuedTransition.
        /// </summary>
        private float pendingSilentGapTimer;

        /// <summary>
        /// Parameters of a switch that has been accepted but not finished; they are kept until the
        /// crossfade starts or the fade-in from silence ends, then cleared by
        /// CancelQueuedTransition.
        /// </summary>
        private AudioClip queuedClip;
        private bool hasQueuedTransition;
        private float queuedFadeInSeconds;
        private float queuedFadeOutSeconds;
        private float queuedStartDelaySeconds;
        private float queuedTargetVolume;
        private BgmCueId queuedCue = BgmCueId.None;

        /// <summary>
        /// Per-cue clip cache, paired with the path each clip was loaded from so that a changed
        /// selection forces a reload; B4 to B12 share the two dictionaries.
        /// </summary>
        private AudioClip clipA1;
        private AudioClip clipB1;
        private AudioClip clipB2;
        private AudioClip clipB3;
        private AudioClip clipE1;
        private AudioClip clipE2;
        private AudioClip clipE3;
        private readonly Dictionary<BgmCueId, AudioClip> extraCueClips = new Dictionary<BgmCueId, AudioClip>();

        private string clipA1Path;
        private string clipB1Path;
        private string clipB2Path;
        private string clipB3Path;
        private string clipE1Path;
        private string clipE2Path;
        private string clipE3Path;
        private readonly Dictionary<BgmCueId, string> extraCuePaths = new Dictionary<BgmCueId, string>();

        /// <summary>
        /// Runs before the first scene loads; static fields survive between play sessions when the
        /// editor skips domain reload, so the quit flag is cleared here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Bootstrap()
        {
            shuttingDown = false;
        }

        /// <summary>
        /// Does not create a director and returns None when none exists; it reports the cue last
        /// accepted, which may still be waiting or fading in.
        /// </summary>
        public static BgmCueId CurrentCue => instance != null ? instance.currentCue : BgmCueId.None;

        /// <summary>
        /// Call after the user's BGM setting changes; the settings are loaded before the director
        /// reads GameSettingsState.BgmVolume.
        /// </summary>
        public static void ApplyUserVolumeSettings()
        {
            GameSettingsState.LoadIfNeeded();
            BgmDirector director = EnsureInstance();
            if (director == null)
            {
                return;
            }
            director.ApplyUserVolumeSettingsInternal();
        }

        /// <summary>
        /// Only records the request; the switch is applied on the next Update, and only the last
        /// request made before that frame takes effect. A2MobPhase plays as B1.
        /// </summary>
        public static void PlayCue(BgmCueId cue, bool restartIfSame = false)
        {
            BgmDirector director = EnsureInstance();
            if (director == null)
            {
                return;
            }
            director.QueueCue(NormalizeCue(cue), restartIfSame);
        }

        /// <summary>
        /// Resolves a cue from the scene name using the same table as scene loads; an empty or
        /// unknown name, or a disabled autoPlaySceneDefault, leaves playback unchanged.
        /// </summary>
        public static void PlaySceneDefault(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                return;
            }

            BgmDirector director = EnsureInstance();
            if (director == null || !director.autoPlaySceneDefault)
            {
                return;
            }

            BgmCueId cue = ResolveSceneCue(sceneName);
            if (cue != BgmCueId.None)
            {
                director.QueueCue(cue, false);
            }
        }

        /// <summary>
        /// Returns false when no director exists, the cue has no variants or the index is out of
        /// range; a successful change to the cue that is playing restarts it with the new track.
        /// </summary>
        public static bool SetCueVariantIndex(BgmCueId cue, int variantIndex, bool applyImmediatelyIfCurrent = true)
        {
            BgmDirector director = EnsureInstance();
            if (director == null)
            {
                return false;
            }
            return director.SetCueVariantIndexInternal(NormalizeCue(cue), variantIndex, applyImmediatelyIfCurrent);
        }

        /// <summary>
        /// Creates the director if needed, then reports how many variants the cue has, or 0 when it
        /// has none.
        /// </summary>
        public static int GetCueVariantCount(BgmCueId cue)
        {
            BgmDirector director = EnsureInstance();
            if (director == null)
            {
                return 0;
            }
            return director.GetCueVariantCountInternal(NormalizeCue(cue));
        }

        /// <summary>
        /// Returns null once the application is quitting; otherwise it reuses the stored instance
        /// or one found in the scene, or creates a new GameObject that registers itself in Awake.
        /// </summary>
        private static BgmDirector EnsureInstance()
        {
            if (shuttingDown)
            {
                return null;
            }

            if (instance != null)
            {
                return instance;
            }

            // Picks up a director already in the scene before instance has been set.
            instance = FindFirstObjectByType<BgmDirector>();
            if (instance != null)
            {
                return instance;
            }

            // AddComponent runs Awake at once, which sets instance and builds the audio sources
            // before the caller uses the director.
            GameObject go = new GameObject("BgmDirector");
            instance = go.AddComponent<BgmDirector>();
            return instance;
        }

        /// <summary>
        /// Scene names are matched ordinally and case-sensitively, but the keyword checks inside
        /// event scenes ignore case and test defeat, then ending, then clear. For example,
        /// Event_ClearEnding contains both ending and clear and resolves to E3, while Event_Intro
        /// falls through to A1.
        /// </summary>
        private static BgmCueId ResolveSceneCue(string sceneName)
        {
            if (string.Equals(sceneName, "Title", StringComparison.Ordinal) ||
                string.Equals(sceneName, "MetaHub", StringComparison.Ordinal))
            {
                return BgmCueId.A1TitleAndLoopEvent;
            }

            if (string.Equals(sceneName, "Game", StringComparison.Ordinal) ||
                string.Equals(sceneName, "GamePrototype", StringComparison.Ordinal))
            {
                return BgmCueId.B1BossHighHpAndMobPhase;
            }

            if (string.Equals(sceneName, "Event", StringComparison.Ordinal) ||
                sceneName.StartsWith("Event_", StringComparison.Ordinal))
            {
                if (sceneName.IndexOf("defeat", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return BgmCueId.E1DefeatResultAndEvent;
                }
                if (sceneName.IndexOf("ending", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return BgmCueId.E3EndingEvent;
                }
                if (sceneName.IndexOf("clear", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return BgmCueId.E2ClearResultAndEvent;
                }
                return BgmCueId.A1TitleAndLoopEvent;
            }

            // None tells callers to queue nothing; it does not stop the music.
            return BgmCueId.None;
        }

        /// <summary>
        /// A2MobPhase has no entry of its own and always shares B1's selection, clip and cache.
        /// </summary>
        private static BgmCueId NormalizeCue(BgmCueId cue)
        {
            if (cue == BgmCueId.A2MobPhase)
            {
                return BgmCueId.B1BossHighHpAndMobPhase;
            }
            return cue;
        }

        /// <summary>
        /// The 16 cues that own a selection entry; EnsureCueSelectionDefaults discards
        /// cueSelections entries for any other value.
        /// </summary>
        private static bool IsCanonicalCue(BgmCueId cue)
        {
            return cue == BgmCueId.A1TitleAndLoopEvent ||
                cue == BgmCueId.B1BossHighHpAndMobPhase ||
                cue == BgmCueId.B2BossMidHp ||
                cue == BgmCueId.B3BossLowHp ||
                cue == BgmCueId.B4BattlePhase ||
                cue == BgmCueId.B5BattlePhase ||
                cue == BgmCueId.B6BattlePhase ||
                cue == BgmCueId.B7BattlePhase ||
                cue == BgmCueId.B8BattlePhase ||
                cue == BgmCueId.B9BattlePhase ||
                cue == BgmCueId.B10BattlePhase ||
                cue == BgmCueId.B11BattlePhase ||
                cue == BgmCueId.B12BattlePhase ||
                cue == BgmCueId.E1DefeatResultAndEvent ||
                cue == BgmCueId.E2ClearResultAndEvent ||
                cue == BgmCueId.E3EndingEvent;
        }

        /// <summary>
        /// True for B1 through B12, and for A2 after normalization.
        /// </summary>
        private static bool IsBattleCue(BgmCueId cue)
        {
            cue = NormalizeCue(cue);
            return GetBattleCueNumber(cue) > 0;
        }

        /// <summary>
        /// Maps B1 through B12 to 1 through 12 and everything else to 0; TryGetBattleCueByNumber is
        /// its inverse.
        /// </summary>
        private static int GetBattleCueNumber(BgmCueId cue)
        {
            cue = NormalizeCue(cue);
            switch (cue)
            {
                case BgmCueId.B1BossHighHpAndMobPhase: return 1;
                case BgmCueId.B2BossMidHp: return 2;
                case BgmCueId.B3BossLowHp: return 3;
                case BgmCueId.B4BattlePhase: return 4;
                case BgmCueId.B5BattlePhase: return 5;
                case BgmCueId.B6BattlePhase: return 6;
                case BgmCueId.B7BattlePhase: return 7;
                case BgmCueId.B8BattlePhase: return 8;
                case BgmCueId.B9BattlePhase: return 9;
                case BgmCueId.B10BattlePhase: return 10;
                case BgmCueId.B11BattlePhase: return 11;
                case BgmCueId.B12BattlePhase: return 12;
                default: return 0;
            }
        }

        /// <summary>
        /// Accepts only 1 through 12; any other number yields None and false.
        /// </summary>
        private static bool TryGetBattleCueByNumber(int number, out BgmCueId cue)
        {
            switch (number)
            {
                case 1: cue = BgmCueId.B1BossHighHpAndMobPhase; return true;
                case 2: cue = BgmCueId.B2BossMidHp; return true;
                case 3: cue = BgmCueId.B3BossLowHp; return true;
                case 4: cue = BgmCueId.B4BattlePhase; return true;
                case 5: cue = BgmCueId.B5BattlePhase; return true;
                case 6: cue = BgmCueId.B6BattlePhase; return true;
                case 7: cue = BgmCueId.B7BattlePhase; return true;
                case 8: cue = BgmCueId.B8BattlePhase; return true;
                case 9: cue = BgmCueId.B9BattlePhase; return true;
                case 10: cue = BgmCueId.B10BattlePhase; return true;
                case 11: cue = BgmCueId.B11BattlePhase; return true;
                case 12: cue = BgmCueId.B12BattlePhase; return true;
                default:
                    cue = BgmCueId.None;
                    return false;
            }
        }

        /// <summary>
        /// Lets two battle cues that use the same audio carry on without a restart. It returns true
        /// when the playing clip already is the next clip, or when both cues' selected paths are
        /// the same non-empty string. Both cues must be battle cues, and the path test also needs a
        /// clip on the active source.
        /// </summary>
        private bool IsSameBattleAudioSelection(BgmCueId previousCue, BgmCueId nextCue, AudioClip nextClip)
        {
            if (!IsBattleCue(previousCue) || !IsBattleCue(nextCue) || activeSource == null)
            {
                return false;
            }

            if (nextClip != null && activeSource.clip == nextClip)
            {
                return true;
            }

            if (activeSource.clip == null)
            {
                return false;
            }

            // Compares the cues' current selections, not the path the active clip was loaded from.
            string previousPath = ResolveSelectedResourcePath(previousCue);
            string nextPath = ResolveSelectedResourcePath(nextCue);
            return !string.IsNullOrEmpty(previousPath) && string.Equals(previousPath, nextPath, StringComparison.Ordinal);
        }

        /// <summary>
        /// The order matters: selections are normalized before preloading reads them, the sources
        /// exist before any play, and the listener is created before RefreshFallbackListenerState
        /// decides whether to enable it.
        /// </summary>
        private void Awake()
        {
            if (instance != null && instance != this)
            {
                // Removes only this duplicate component, leaving its GameObject and any other
                // components in place.
                Destroy(this);
                return;
            }

            instance = this;
            GameSettingsState.LoadIfNeeded();
            EnsureCueSelectionDefaults();
            SetupAudioSources();
            SetupFallbackListener();
            // Keeps the director and its AudioSources across scene loads, so music continues
            // between scenes.
            DontDestroyOnLoad(gameObject);
            RefreshFallbackListenerState();
            if (preloadSelectedCuePerRoleOnAwake)
            {
                PreloadSelectedCues();
            }
        }

        private void OnEnable()
        {
            // Subscribed in OnEnable and removed in OnDisable, so a disabled director stops
            // reacting to scene loads.
            SceneManager.sceneLoaded += OnSceneLoaded;
            RefreshFallbackListenerState();
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnApplicationQuit()
        {
            shuttingDown = true;
        }

        /// <summary>
        /// Unscaled time keeps fades moving while Time.timeScale is 0. The pending request is
        /// applied first; then each stage ticks in the order a delayed switch passes through them
        /// (switch delay, fade to silence, gap, fade in), followed by any crossfade.
        /// </summary>
        private void Update()
        {
            ProcessPendingCue();
            TickQueuedTransition(Time.unscaledDeltaTime);
            TickFadeOutToSilence(Time.unscaledDeltaTime);
            TickSilentGap(Time.unscaledDeltaTime);
            TickFadeInFromSilence(Time.unscaledDeltaTime);
            TickCrossfade(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Runs for every loaded scene, additive ones included, and rechecks the listener because a
        /// new scene may bring its own.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            RefreshFallbackListenerState();
            if (!autoPlaySceneDefault)
            {
                return;
            }

            BgmCueId cue = ResolveSceneCue(scene.name);
            if (cue != BgmCueId.None)
            {
                // Leaves the title cue to a TitleParallaxController that reports
                // ControlsTitleBgmRequest; the other scenes that map to A1 still queue it.
                if (cue == BgmCueId.A1TitleAndLoopEvent && ShouldDeferTitleSceneDefaultToParallax(scene.name))
                {
                    return;
                }

                QueueCue(cue, false);
            }
        }

        private static bool ShouldDeferTitleSceneDefaultToParallax(string sceneName)
        {
            if (!string.Equals(sceneName, "Title", StringComparison.Ordinal))
            {
                return false;
            }

            TitleParallaxController parallax = FindFirstObjectByType<TitleParallaxController>();
            return parallax != null && parallax.ControlsTitleBgmRequest;
        }

        /// <summary>
        /// Merges whatever was serialized into one bucket per canonical cue, dropping blank and
        /// repeated paths. It then rebuilds the array in a fixed order and restores each cue's
        /// selection by path rather than by index. An entry for A2 feeds B1's bucket, but an entry
        /// whose cue is B1 itself overrides the selection that A2 recorded.
        /// </summary>
        private void EnsureCueSelectionDefaults()
        {
            Dictionary<BgmCueId, string> previousSelection = new Dictionary<BgmCueId, string>(16);
            var variantsByCue = BuildEmptyCueBuckets();

            if (cueSelections != null)
            {
                for (int i = 0; i < cueSelections.Length; i++)
                {
                    BgmCueId sourceCue = cueSelections[i].cue;
                    BgmCueId cue = NormalizeCue(sourceCue);
                    // Skips None and any cue outside the 16 canonical ones.
                    if (!IsCanonicalCue(cue))
                    {
                        continue;
                    }

                    CueVariant[] variants = cueSelections[i].variants;
                    if (variants != null)
                    {
                        AddUniqueVariants(variantsByCue[cue], variants);
                    }

                    // Path chosen in this entry before merging; it is used to restore the
                    // selection after the array is rebuilt.
                    string path = ResolveSelectedPath(cueSelections[i]);
                    if (!string.IsNullOrEmpty(path))
                    {
                        // Example: entries [A2 selecting X, B1 with Y and X selecting Y] give B1
                        // the variants X, Y, and the selection is restored to Y at index 1. With
                        // the entries in the other order, the A2 entry does not replace Y.
                        if (!previousSelection.ContainsKey(cue) || sourceCue == cue)
                        {
                            previousSelection[cue] = path;
                        }
                    }
                }
            }

            // Cues with an empty bucket receive their generated default variant here.
            cueSelections = BuildCanonicalSelections(variantsByCue);
            RestoreSelection(previousSelection);
            SanitizeCueSelections();
        }

        /// <summary>
        /// Discards every serialized variant and selection. Cached clips are not cleared, but
        /// LoadSelectedClip reloads whenever the selected path differs from the cached one.
        /// </summary>
        public void ResetCueSelectionsToDefaults()
        {
            cueSelections = BuildCanonicalSelections(null);
        }

        /// <summary>
        /// Always yields 16 entries in the same order; passing null gives every cue its single
        /// default variant, and the defaults for B4 to B12 carry an empty path.
        /// </summary>
        private static CueSelection[] BuildCanonicalSelections(Dictionary<BgmCueId, List<CueVariant>> variantsByCue)
        {
            List<CueSelection> selections = new List<CueSelection>(16);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.A1TitleAndLoopEvent, GetVariants(variantsByCue, BgmCueId.A1TitleAndLoopEvent), "A1_Default", CueA1DefaultPath);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B1BossHighHpAndMobPhase, GetVariants(variantsByCue, BgmCueId.B1BossHighHpAndMobPhase), "B1_Default", CueB1DefaultPath);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B2BossMidHp, GetVariants(variantsByCue, BgmCueId.B2BossMidHp), "B2_Default", CueB2DefaultPath);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B3BossLowHp, GetVariants(variantsByCue, BgmCueId.B3BossLowHp), "B3_Default", CueB3DefaultPath);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B4BattlePhase, GetVariants(variantsByCue, BgmCueId.B4BattlePhase), "B4_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B5BattlePhase, GetVariants(variantsByCue, BgmCueId.B5BattlePhase), "B5_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B6BattlePhase, GetVariants(variantsByCue, BgmCueId.B6BattlePhase), "B6_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B7BattlePhase, GetVariants(variantsByCue, BgmCueId.B7BattlePhase), "B7_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B8BattlePhase, GetVariants(variantsByCue, BgmCueId.B8BattlePhase), "B8_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B9BattlePhase, GetVariants(variantsByCue, BgmCueId.B9BattlePhase), "B9_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B10BattlePhase, GetVariants(variantsByCue, BgmCueId.B10BattlePhase), "B10_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B11BattlePhase, GetVariants(variantsByCue, BgmCueId.B11BattlePhase), "B11_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.B12BattlePhase, GetVariants(variantsByCue, BgmCueId.B12BattlePhase), "B12_Empty", string.Empty);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.E1DefeatResultAndEvent, GetVariants(variantsByCue, BgmCueId.E1DefeatResultAndEvent), "E1_Default", CueE1DefaultPath);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.E2ClearResultAndEvent, GetVariants(variantsByCue, BgmCueId.E2ClearResultAndEvent), "E2_Default", CueE2DefaultPath);
            AddSelectionFromBucketOrDefault(selections, BgmCueId.E3EndingEvent, GetVariants(variantsByCue, BgmCueId.E3EndingEvent), "E3_Default", CueE3DefaultPath);
            return selections.ToArray();
        }

        /// <summary>
        /// One empty list per canonical cue, so AddUniqueVariants can index any normalized
        /// canonical cue without a missing-key check.
        /// </summary>
        private static Dictionary<BgmCueId, List<CueVariant>> BuildEmptyCueBuckets()
        {
            var buckets = new Dictionary<BgmCueId, List<CueVariant>>(16);
            buckets.Add(BgmCueId.A1TitleAndLoopEvent, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B1BossHighHpAndMobPhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B2BossMidHp, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B3BossLowHp, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B4BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B5BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B6BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B7BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B8BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B9BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B10BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B11BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.B12BattlePhase, new List<CueVariant>(4));
            buckets.Add(BgmCueId.E1DefeatResultAndEvent, new List<CueVariant>(4));
            buckets.Add(BgmCueId.E2ClearResultAndEvent, new List<CueVariant>(4));
            buckets.Add(BgmCueId.E3EndingEvent, new List<CueVariant>(4));
            return buckets;
        }

        /// <summary>
        /// A null map or a missing cue returns null, which AddSelectionFromBucketOrDefault treats
        /// like an empty bucket.
        /// </summary>
        private static List<CueVariant> GetVariants(Dictionary<BgmCueId, List<CueVariant>> variantsByCue, BgmCueId cue)
        {
            if (variantsByCue == null || !variantsByCue.TryGetValue(cue, out List<CueVariant> variants))
            {
                return null;
            }
            return variants;
        }

        /// <summary>
        /// An out-of-range index falls back to the first variant here.
        /// </summary>
        private static string ResolveSelectedPath(CueSelection selection)
        {
            CueVariant[] variants = selection.variants;
            if (variants == null || variants.Length == 0)
            {
                return string.Empty;
            }

            int selected = selection.selectedIndex;
            if (selected < 0 || selected >= variants.Length)
            {
                selected = 0;
            }
            return variants[selected].resourcePath;
        }

        /// <summary>
        /// Order is kept, and the first variant seen for a path wins, along with its volume and
        /// timing.
        /// </summary>
        private static void AddUniqueVariants(List<CueVariant> target, CueVariant[] source)
        {
            if (target == null || source == null)
            {
                return;
            }

            for (int i = 0; i < source.Length; i++)
            {
                CueVariant candidate = source[i];
                if (string.IsNullOrWhiteSpace(candidate.resourcePath))
                {
                    continue;
                }

                if (!ContainsVariantPath(target, candidate.resourcePath))
                {
                    target.Add(candidate);
                }
            }
        }

        private static bool ContainsVariantPath(List<CueVariant> variants, string resourcePath)
        {
            for (int i = 0; i < variants.Count; i++)
            {
                if (string.Equals(variants[i].resourcePath, resourcePath, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reorders each cue's variants by label, ignoring case, and moves selectedIndex so it
        /// still points at the same path. Array.Sort is not stable, so variants with equal labels
        /// may swap places.
        /// </summary>
        public void SortCueVariantsByLabel()
        {
            if (cueSelections == null)
            {
                return;
            }

            for (int i = 0; i < cueSelections.Length; i++)
            {
                CueVariant[] variants = cueSelections[i].variants;
                if (variants == null || variants.Length <= 1)
                {
                    continue;
                }

                int previous = cueSelections[i].selectedIndex;
                // An out-of-range selection has no path to follow and ends up at index 0.
                string selectedPath = previous >= 0 && previous < variants.Length ? variants[previous].resourcePath : string.Empty;

                Array.Sort(variants, CompareVariantsByLabel);
                cueSelections[i].variants = variants;
                cueSelections[i].selectedIndex = FindVariantIndexByPath(variants, selectedPath);
            }
        }

        /// <summary>
        /// Default variants are marked volume-initialized so that SanitizeCueSelections keeps their
        /// volume; their start and switch delays stay at 0.
        /// </summary>
        private static CueSelection BuildDefaultSelection(BgmCueId cue, string label, string path)
        {
            return new CueSelection
            {
                cue = cue,
                selectedIndex = 0,
                variants = new[]
                {
                    new CueVariant
                    {
                        label = label,
                        resourcePath = path,
                        volumeInitialized = true,
                        volume = DefaultVariantVolume,
                        fadeInSeconds = DefaultFadeSeconds,
                        fadeOutSeconds = DefaultFadeSeconds
                    }
                }
            };
        }

        private static int CompareVariantsByLabel(CueVariant a, CueVariant b)
        {
            return string.Compare(a.label, b.label, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns 0 for an empty path, a null or empty array, or no match, so a lost selection
        /// falls back to the first variant.
        /// </summary>
        private static int FindVariantIndexByPath(CueVariant[] variants, string path)
        {
            if (variants == null || variants.Length == 0 || string.IsNullOrEmpty(path))
            {
                return 0;
            }

            for (int i = 0; i < variants.Length; i++)
            {
                if (string.Equals(variants[i].resourcePath, path, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Maps a file name to a cue by its leading letters, ignoring case: A1; A2 as B1; B
        /// followed by a number from 1 to 12; then E1, E2 and E3; and any other name starting with
        /// E as E1. For example, b12_theme gives B12, E_theme gives E1, and B13_x and BGM_x give
        /// false.
        /// </summary>
        private static bool TryResolveCueByFileName(string fileName, out BgmCueId cue)
        {
            cue = BgmCueId.None;
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            string upper = fileName.ToUpperInvariant();
            if (upper.StartsWith("A1"))
            {
                cue = BgmCueId.A1TitleAndLoopEvent;
                return true;
            }
            if (upper.StartsWith("A2"))
            {
                cue = BgmCueId.B1BossHighHpAndMobPhase;
                return true;
            }
            if (TryParseBattleCuePrefix(upper, out cue))
            {
                return true;
            }
            if (upper.StartsWith("E1"))
            {
                cue = BgmCueId.E1DefeatResultAndEvent;
                return true;
            }
            if (upper.StartsWith("E2"))
            {
                cue = BgmCueId.E2ClearResultAndEvent;
                return true;
            }
            if (upper.StartsWith("E3"))
            {
                cue = BgmCueId.E3EndingEvent;
                return true;
            }
            if (upper.StartsWith("E"))
            {
                cue = BgmCueId.E1DefeatResultAndEvent;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the digits right after B; a B with no digits gives 0, which
        /// TryGetBattleCueByNumber rejects. For example, B07 reads as 7.
        /// </summary>
        private static bool TryParseBattleCuePrefix(string upperFileName, out BgmCueId cue)
        {
            cue = BgmCueId.None;
            if (string.IsNullOrEmpty(upperFileName) || upperFileName[0] != 'B')
            {
                return false;
            }

            int number = 0;
            for (int i = 1; i < upperFileName.Length && char.IsDigit(upperFileName[i]); i++)
            {
                number = number * 10 + (upperFileName[i] - '0');
            }

            return TryGetBattleCueByNumber(number, out cue);
        }

        /// <summary>
        /// Turns an asset path into a Resources.Load path: the part after the first Resources/
        /// folder (matched ignoring case), without extension and with forward slashes. For example,
        /// Assets/Resources/Music/Theme.ogg gives Music/Theme, and a path with no Resources folder
        /// gives an empty string.
        /// </summary>
        private static string ToResourcePath(string assetPath)
        {
            int i = assetPath.IndexOf("Resources/", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                return string.Empty;
            }
            int start = i + "Resources/".Length;
            return System.IO.Path.ChangeExtension(assetPath.Substring(start), null).Replace('\\', '/');
        }

        /// <summary>
        /// ToArray copies the bucket, so the selection shares no array with it; selectedIndex
        /// starts at 0 and RestoreSelection adjusts it afterwards.
        /// </summary>
        private static void AddSelectionFromBucketOrDefault(List<CueSelection> target, BgmCueId cue, List<CueVariant> source, string defaultLabel, string defaultPath)
        {
            if (source == null || source.Count == 0)
            {
                target.Add(BuildDefaultSelection(cue, defaultLabel, defaultPath));
                return;
            }

            target.Add(new CueSelection
            {
                cue = cue,
                selectedIndex = 0,
                variants = source.ToArray()
            });
        }

        /// <summary>
        /// Cues missing from the saved map keep index 0, and a saved path that is no longer present
        /// also resets to 0.
        /// </summary>
        private void RestoreSelection(Dictionary<BgmCueId, string> previousSelection)
        {
            if (cueSelections == null || previousSelection == null || previousSelection.Count == 0)
            {
                return;
            }

            for (int i = 0; i < cueSelections.Length; i++)
            {
                if (!previousSelection.TryGetValue(cueSelections[i].cue, out string path))
                {
                    continue;
                }
                cueSelections[i].selectedIndex = FindVariantIndexByPath(cueSelections[i].variants, path);
            }
        }

        /// <summary>
        /// Reuses the first two AudioSources already on the object and adds whatever is missing;
        /// only those two are driven.
        /// </summary>
        private void SetupAudioSources()
        {
            AudioSource[] sources = GetComponents<AudioSource>();
            if (sources.Length >= 2)
            {
                sourceA = sources[0];
                sourceB = sources[1];
            }
            else if (sources.Length == 1)
            {
                sourceA = sources[0];
                sourceB = gameObject.AddComponent<AudioSource>();
            }
            else
            {
                sourceA = gameObject.AddComponent<AudioSource>();
                sourceB = gameObject.AddComponent<AudioSource>();
            }

            ConfigureSource(sourceA);
            ConfigureSource(sourceB);
            activeSource = sourceA;
            inactiveSource = sourceB;
            // Both sources start silent with zero targets, so the first play begins from a known
            // state.
            activeSource.volume = 0f;
            inactiveSource.volume = 0f;
            activeSourceTargetVolume = 0f;
            inactiveSourceTargetVolume = 0f;
        }

        /// <summary>
        /// Looping 2D playback; the volume starts at 0 and is then set by the fade logic.
        /// </summary>
        private void ConfigureSource(AudioSource source)
        {
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.volume = 0f;
        }

        /// <summary>
        /// Reuses a listener already on the object even when useFallbackAudioListener is false, but
        /// adds one only when it is true.
        /// </summary>
        private void SetupFallbackListener()
        {
            if (fallbackListener == null)
            {
                fallbackListener = GetComponent<AudioListener>();
            }

            if (useFallbackAudioListener && fallbackListener == null)
            {
                fallbackListener = gameObject.AddComponent<AudioListener>();
            }
        }

        /// <summary>
        /// Overwrites any earlier request not yet processed; nothing touches the audio until
        /// ProcessPendingCue runs in Update.
        /// </summary>
        private void QueueCue(BgmCueId cue, bool restartIfSame)
        {
            pendingCue = NormalizeCue(cue);
            pendingRestartIfSame = restartIfSame;
            hasPendingRequest = true;
        }

        private void ProcessPendingCue()
        {
            if (!hasPendingRequest)
            {
                return;
            }

            // The request is cleared before PlayInternal runs, so a play that fails is not retried
            // on later frames.
            BgmCueId cue = pendingCue;
            bool restart = pendingRestartIfSame;
            pendingCue = BgmCueId.None;
            pendingRestartIfSame = false;
            hasPendingRequest = false;

            PlayInternal(cue, restart);
        }

        /// <summary>
        /// Decides how to reach the requested cue. None stops everything at once, and the current
        /// cue is left alone unless it has stopped or a restart was asked for. A clip that cannot
        /// be loaded is reported and ignored, and two battle cues that share audio keep playing.
        /// Anything else is queued as a timed transition.
        /// </summary>
        private void PlayInternal(BgmCueId cue, bool restartIfSame)
        {
            if (cue == BgmCueId.None)
            {
                StopAllPlayback();
                currentCue = BgmCueId.None;
                return;
            }

            if (!restartIfSame && cue == currentCue && activeSource != null)
            {
                // A stopped current track resumes at its full target volume with no fade.
                if (!activeSource.isPlaying && activeSource.clip != null)
                {
                    activeSourceTargetVolume = ResolveCueTargetVolume(cue);
                    activeSource.volume = activeSourceTargetVolume;
                    activeSource.Play();
                }
                return;
            }

            AudioClip nextClip = LoadSelectedClip(cue, requestAudioData: requestAudioDataLoadOnPreload);
            if (nextClip == null)
            {
                // currentCue and any running transition stay as they were.
                Debug.LogWarning($"BgmDirector: Audio clip for cue '{cue}' was not found.");
                return;
            }

            if (!restartIfSame && IsSameBattleAudioSelection(currentCue, cue, nextClip))
            {
                // Drops a switch still waiting on its delay, so the shared track is not replaced.
                CancelQueuedTransition();
                currentCue = cue;
                activeSourceTargetVolume = ResolveCueTargetVolume(cue);
                activeSource.volume = activeSourceTargetVolume;
                if (!activeSource.isPlaying)
                {
                    activeSource.Play();
                }
                return;
            }

            float switchTimingDelay = ResolveSelectedSwitchTimingDelay(cue);
            float startDelay = ResolveSelectedStartDelay(cue);
            float fadeInSeconds = ResolveSelectedFadeInSeconds(cue);
            // Fade-out timing comes from the cue being left, so it must be read before currentCue
            // changes below.
            float fadeOutSeconds = ResolveSelectedFadeOutSeconds(currentCue);
            float targetVolume = ResolveCueTargetVolume(cue);

            QueueCueTransition(
                cue,
                nextClip,
                switchTimingDelay,
                startDelay,
                fadeInSeconds,
                fadeOutSeconds,
                targetVolume);
            // Set immediately, even though a switch delay or silent gap may keep the old audio
            // playing for a while.
            currentCue = cue;
        }

        /// <summary>
        /// Replaces any switch already waiting and clamps all times and the volume. The switch
        /// starts at once when there is no switch delay; otherwise TickQueuedTransition counts the
        /// delay down.
        /// </summary>
        private void QueueCueTransition(BgmCueId nextCue, AudioClip nextClip, float switchTimingDelaySeconds, float startDelaySeconds, float fadeInSeconds, float fadeOutSeconds, float targetVolume)
        {
            CancelQueuedTransition();
            queuedCue = nextCue;
            queuedClip = nextClip;
            queuedFadeInSeconds = Mathf.Max(0f, fadeInSeconds);
            queuedFadeOutSeconds = Mathf.Max(0f, fadeOutSeconds);
            queuedStartDelaySeconds = Mathf.Max(0f, startDelaySeconds);
            queuedTargetVolume = Mathf.Clamp01(targetVolume);
            pendingSwitchTimingDelayTimer = Mathf.Max(0f, switchTimingDelaySeconds);
            hasQueuedTransition = true;

            if (pendingSwitchTimingDelayTimer <= 0f)
            {
                BeginQueuedTransition();
            }
        }

        /// <summary>
        /// A crossfade in progress is collapsed first, so one source is free for the new clip. If
        /// nothing audible is playing, or both fades are at most 0.001 s, the clip is swapped in at
        /// full target volume. Otherwise it starts silent on the inactive source, and TickCrossfade
        /// moves the two volumes across.
        /// </summary>
        private void StartCueTransition(BgmCueId nextCue, AudioClip nextClip, float fadeInSeconds, float fadeOutSeconds, float targetVolume)
        {
            if (isCrossfading)
            {
                CollapseToDominantSource();
            }

            float safeFadeIn = Mathf.Max(0f, fadeInSeconds);
            float safeFadeOut = Mathf.Max(0f, fadeOutSeconds);
            float clampedTargetVolume = Mathf.Clamp01(targetVolume);

            if (activeSource == null || !activeSource.isPlaying || activeSource.clip == null || (safeFadeIn <= 0.001f && safeFadeOut <= 0.001f))
            {
                activeSource.clip = nextClip;
                activeSourceTargetVolume = clampedTargetVolume;
                activeSource.volume = activeSourceTargetVolume;
                activeSource.Play();
                // The inactive source is cleared, so a later crossfade starts from an empty
                // source.
                inactiveSource.Stop();
                inactiveSource.clip = null;
                inactiveSource.volume = 0f;
                inactiveSourceTargetVolume = 0f;
                isCrossfading = false;
                currentCue = nextCue;
                return;
            }

            inactiveSource.Stop();
            inactiveSource.clip = nextClip;
            inactiveSource.volume = 0f;
            inactiveSourceTargetVolume = clampedTargetVolume;
            inactiveSource.Play();
            isCrossfading = true;
            crossfadeTimer = 0f;
            currentFadeInDuration = safeFadeIn;
            currentFadeOutDuration = safeFadeOut;
            currentCue = nextCue;
        }

        /// <summary>
        /// Waits while a silent-path stage is running, since those stages still use the queued
        /// fields; otherwise it counts the switch delay down and begins the switch when the delay
        /// reaches zero.
        /// </summary>
        private void TickQueuedTransition(float deltaTime)
        {
            if (!hasQueuedTransition || isFadingOutToSilence || pendingSilentGapTimer > 0f || isFadingInFromSilence)
            {
                return;
            }

            pendingSwitchTimingDelayTimer -= Mathf.Max(0f, deltaTime);
            if (pendingSwitchTimingDelayTimer > 0f)
            {
                return;
            }

            BeginQueuedTransition();
        }

        /// <summary>
        /// A start delay sends the switch down the silent path and keeps the queued fields for
        /// later. Without one, the values are copied out first, because CancelQueuedTransition
        /// clears them before the crossfade begins.
        /// </summary>
        private void BeginQueuedTransition()
        {
            if (!hasQueuedTransition)
            {
                return;
            }

            if (queuedStartDelaySeconds > 0f)
            {
                StartFadeOutToSilence();
                return;
            }

            AudioClip nextClip = queuedClip;
            BgmCueId nextCue = queuedCue;
            float fadeInSeconds = queuedFadeInSeconds;
            float fadeOutSeconds = queuedFadeOutSeconds;
            float targetVolume = queuedTargetVolume;
            CancelQueuedTransition();
            StartCueTransition(nextCue, nextClip, fadeInSeconds, fadeOutSeconds, targetVolume);
        }

        /// <summary>
        /// The fade-out length comes from the outgoing cue. When nothing is audibly playing, or the
        /// fade is at most 0.001 s, the old track stops at once and the gap starts; the threshold
        /// also keeps the later division by the duration away from near-zero values.
        /// </summary>
        private void StartFadeOutToSilence()
        {
            if (isCrossfading)
            {
                CollapseToDominantSource();
            }

            float fadeOutSeconds = Mathf.Max(0f, queuedFadeOutSeconds);
            if (activeSource == null || !activeSource.isPlaying || activeSource.clip == null || fadeOutSeconds <= 0.001f)
            {
                if (activeSource != null)
                {
                    activeSource.Stop();
                    activeSource.clip = null;
                    activeSource.volume = 0f;
                    activeSourceTargetVolume = 0f;
                }
                StartSilentGap();
                return;
            }

            isFadingOutToSilence = true;
            fadeOutToSilenceTimer = 0f;
            currentFadeOutToSilenceDuration = fadeOutSeconds;
        }

        /// <summary>
        /// Linear fade from the target volume down to 0. For example, with a 0.5 s fade and a
        /// target of 0.8, t is 0.5 after 0.25 s and the volume is 0.4. At t = 1 the track is
        /// stopped and cleared, and the silent gap begins.
        /// </summary>
        private void TickFadeOutToSilence(float deltaTime)
        {
            if (!isFadingOutToSilence)
            {
                return;
            }

            fadeOutToSilenceTimer += Mathf.Max(0f, deltaTime);
            float t = Mathf.Clamp01(fadeOutToSilenceTimer / currentFadeOutToSilenceDuration);
            activeSource.volume = (1f - t) * activeSourceTargetVolume;

            if (t < 1f)
            {
                return;
            }

            activeSource.Stop();
            activeSource.clip = null;
            activeSource.volume = 0f;
            activeSourceTargetVolume = 0f;
            isFadingOutToSilence = false;
            currentFadeOutToSilenceDuration = 0f;
            StartSilentGap();
        }

        /// <summary>
        /// The gap lasts the queued start delay; with no delay, the new cue starts in the same
        /// call.
        /// </summary>
        private void StartSilentGap()
        {
            pendingSilentGapTimer = Mathf.Max(0f, queuedStartDelaySeconds);
            if (pendingSilentGapTimer <= 0f)
            {
                StartCueFromSilence();
            }
        }

        /// <summary>
        /// Runs only while the timer is above zero. For example, a 2 s gap at 60 frames per second
        /// ends on about the 120th frame, when the timer drops to zero or below.
        /// </summary>
        private void TickSilentGap(float deltaTime)
        {
            if (pendingSilentGapTimer <= 0f)
            {
                return;
            }

            pendingSilentGapTimer -= Mathf.Max(0f, deltaTime);
            if (pendingSilentGapTimer > 0f)
            {
                return;
            }

            pendingSilentGapTimer = 0f;
            StartCueFromSilence();
        }

        /// <summary>
        /// Stops both sources, puts the queued clip on the active source at volume 0 and plays it.
        /// A fade-in of at most 0.001 s jumps straight to the target and ends the switch. Otherwise
        /// TickFadeInFromSilence raises the volume, and the queued state stays set until it
        /// finishes.
        /// </summary>
        private void StartCueFromSilence()
        {
            if (!hasQueuedTransition)
            {
                return;
            }

            if (isCrossfading)
            {
                CollapseToDominantSource();
            }

            if (activeSource != null)
            {
                activeSource.Stop();
                activeSource.clip = null;
                activeSource.volume = 0f;
            }

            inactiveSource.Stop();
            inactiveSource.clip = null;
            inactiveSource.volume = 0f;

            activeSource.clip = queuedClip;
            activeSource.volume = 0f;
            activeSourceTargetVolume = Mathf.Clamp01(queuedTargetVolume);
            activeSource.Play();

            float fadeInDuration = Mathf.Max(0f, queuedFadeInSeconds);
            if (fadeInDuration <= 0.001f)
            {
                activeSource.volume = activeSourceTargetVolume;
                CancelQueuedTransition();
                return;
            }

            isFadingInFromSilence = true;
            fadeInFromSilenceTimer = 0f;
            currentFadeInFromSilenceDuration = fadeInDuration;
        }

        /// <summary>
        /// Linear rise from 0 to the target; on completion the volume is pinned to the target and
        /// the queued switch is cleared.
        /// </summary>
        private void TickFadeInFromSilence(float deltaTime)
        {
            if (!isFadingInFromSilence)
            {
                return;
            }

            fadeInFromSilenceTimer += Mathf.Max(0f, deltaTime);
            float t = Mathf.Clamp01(fadeInFromSilenceTimer / currentFadeInFromSilenceDuration);
            activeSource.volume = t * activeSourceTargetVolume;

            if (t < 1f)
            {
                return;
            }

            activeSource.volume = activeSourceTargetVolume;
            isFadingInFromSilence = false;
            currentFadeInFromSilenceDuration = 0f;
            CancelQueuedTransition();
        }

        /// <summary>
        /// Both sides share one timer but finish separately, and a side whose duration is at most
        /// 0.001 s counts as finished. Example: with a 0.35 s fade-in and a 0.7 s fade-out, at 0.35
        /// s the new track is at full target and the old one at half its target, and at 0.7 s both
        /// are done. The old source is then stopped and cleared, and the roles swap.
        /// </summary>
        private void TickCrossfade(float deltaTime)
        {
            if (!isCrossfading)
            {
                return;
            }

            crossfadeTimer += Mathf.Max(0f, deltaTime);
            float inT = currentFadeInDuration <= 0.001f ? 1f : Mathf.Clamp01(crossfadeTimer / currentFadeInDuration);
            float outT = currentFadeOutDuration <= 0.001f ? 1f : Mathf.Clamp01(crossfadeTimer / currentFadeOutDuration);

            activeSource.volume = (1f - outT) * activeSourceTargetVolume;
            inactiveSource.volume = inT * inactiveSourceTargetVolume;

            if (inT < 1f || outT < 1f)
            {
                return;
            }

            activeSource.Stop();
            activeSource.clip = null;

            AudioSource oldActive = activeSource;
            activeSource = inactiveSource;
            inactiveSource = oldActive;
            inactiveSource.volume = 0f;
            // The incoming track's target becomes the active target, so later fades and volume
            // updates start from it.
            activeSourceTargetVolume = inactiveSourceTargetVolume;
            inactiveSourceTargetVolume = 0f;

            isCrossfading = false;
            currentFadeInDuration = 0f;
            currentFadeOutDuration = 0f;
        }

        /// <summary>
        /// Ends a crossfade early by keeping whichever source is louder right now (the active one
        /// on a tie), snapping it to its full target volume and silencing the other. For example,
        /// active at 0.2 and inactive at 0.6 makes the incoming source active at its target.
        /// </summary>
        private void CollapseToDominantSource()
        {
            AudioSource dominant = activeSource.volume >= inactiveSource.volume ? activeSource : inactiveSource;
            AudioSource secondary = dominant == activeSource ? inactiveSource : activeSource;
            float dominantTargetVolume = dominant == activeSource ? activeSourceTargetVolume : inactiveSourceTargetVolume;

            if (secondary.isPlaying)
            {
                secondary.Stop();
            }

            secondary.clip = null;
            secondary.volume = 0f;
            activeSource = dominant;
            inactiveSource = secondary;
            activeSourceTargetVolume = dominantTargetVolume;
            inactiveSourceTargetVolume = 0f;
            activeSource.volume = activeSourceTargetVolume;

            isCrossfading = false;
            currentFadeInDuration = 0f;
            currentFadeOutDuration = 0f;
        }

        /// <summary>
        /// Hard stop with no fade: clears every stage flag and timer, empties both sources and
        /// resets the roles to A active and B inactive.
        /// </summary>
        private void StopAllPlayback()
        {
            isCrossfading = false;
            crossfadeTimer = 0f;
            currentFadeInDuration = 0f;
            currentFadeOutDuration = 0f;
            isFadingOutToSilence = false;
            fadeOutToSilenceTimer = 0f;
            currentFadeOutToSilenceDuration = 0f;
            isFadingInFromSilence = false;
            fadeInFromSilenceTimer = 0f;
            currentFadeInFromSilenceDuration = 0f;
            CancelQueuedTransition();
            pendingSilentGapTimer = 0f;

            if (sourceA != null)
            {
                sourceA.Stop();
                sourceA.clip = null;
                sourceA.volume = 0f;
            }

            if (sourceB != null)
            {
                sourceB.Stop();
                sourceB.clip = null;
                sourceB.volume = 0f;
            }

            activeSource = sourceA;
            inactiveSource = sourceB;
            activeSourceTargetVolume = 0f;
            inactiveSourceTargetVolume = 0f;
        }

        /// <summary>
        /// Clears the queued parameters and the silent-path flags together; the live source volumes
        /// stay where they are, and a crossfade that is already running is not touched.
        /// </summary>
        private void CancelQueuedTransition()
        {
            hasQueuedTransition = false;
            isFadingOutToSilence = false;
            isFadingInFromSilence = false;
            pendingSwitchTimingDelayTimer = 0f;
            pendingSilentGapTimer = 0f;
            queuedClip = null;
            queuedCue = BgmCueId.None;
            queuedFadeInSeconds = 0f;
            queuedFadeOutSeconds = 0f;
            queuedStartDelaySeconds = 0f;
            queuedTargetVolume = 0f;
        }

        /// <summary>
        /// Loads the selected clip of every canonical cue into the caches; cues whose path resolves
        /// to empty, such as B4 to B12 without variants, load nothing.
        /// </summary>
        private void PreloadSelectedCues()
        {
            PreloadCue(BgmCueId.A1TitleAndLoopEvent);
            PreloadCue(BgmCueId.B1BossHighHpAndMobPhase);
            PreloadCue(BgmCueId.B2BossMidHp);
            PreloadCue(BgmCueId.B3BossLowHp);
            PreloadCue(BgmCueId.B4BattlePhase);
            PreloadCue(BgmCueId.B5BattlePhase);
            PreloadCue(BgmCueId.B6BattlePhase);
            PreloadCue(BgmCueId.B7BattlePhase);
            PreloadCue(BgmCueId.B8BattlePhase);
            PreloadCue(BgmCueId.B9BattlePhase);
            PreloadCue(BgmCueId.B10BattlePhase);
            PreloadCue(BgmCueId.B11BattlePhase);
            PreloadCue(BgmCueId.B12BattlePhase);
            PreloadCue(BgmCueId.E1DefeatResultAndEvent);
            PreloadCue(BgmCueId.E2ClearResultAndEvent);
            PreloadCue(BgmCueId.E3EndingEvent);
        }

        private void PreloadCue(BgmCueId cue)
        {
            LoadSelectedClip(NormalizeCue(cue), requestAudioData: requestAudioDataLoadOnPreload);
        }

        /// <summary>
        /// Returns the selected clip, loading it only when the cached path differs. For A1, B1 to
        /// B3 and E1 to E3, a null cached clip is also retried. For B4 to B12, a null result stays
        /// cached under its path until InvalidateCueCache removes it. When asked, clips whose
        /// sample data is unloaded start loading it.
        /// </summary>
        private AudioClip LoadSelectedClip(BgmCueId cue, bool requestAudioData)
        {
            cue = NormalizeCue(cue);
            string path = ResolveSelectedResourcePath(cue);
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            AudioClip clip;
            switch (cue)
            {
                case BgmCueId.A1TitleAndLoopEvent:
                    if (clipA1 == null || !string.Equals(clipA1Path, path, StringComparison.Ordinal))
                    {
                        clipA1 = Resources.Load<AudioClip>(path);
                        clipA1Path = path;
                    }
                    clip = clipA1;
                    break;
                case BgmCueId.B1BossHighHpAndMobPhase:
                    if (clipB1 == null || !string.Equals(clipB1Path, path, StringComparison.Ordinal))
                    {
                        clipB1 = Resources.Load<AudioClip>(path);
                        clipB1Path = path;
                    }
                    clip = clipB1;
                    break;
                case BgmCueId.B2BossMidHp:
                    if (clipB2 == null || !string.Equals(clipB2Path, path, StringComparison.Ordinal))
                    {
                        clipB2 = Resources.Load<AudioClip>(path);
                        clipB2Path = path;
                    }
                    clip = clipB2;
                    break;
                case BgmCueId.B3BossLowHp:
                    if (clipB3 == null || !string.Equals(clipB3Path, path, StringComparison.Ordinal))
                    {
                        clipB3 = Resources.Load<AudioClip>(path);
                        clipB3Path = path;
                    }
                    clip = clipB3;
                    break;
                case BgmCueId.B4BattlePhase:
                case BgmCueId.B5BattlePhase:
                case BgmCueId.B6BattlePhase:
                case BgmCueId.B7BattlePhase:
                case BgmCueId.B8BattlePhase:
                case BgmCueId.B9BattlePhase:
                case BgmCueId.B10BattlePhase:
                case BgmCueId.B11BattlePhase:
                case BgmCueId.B12BattlePhase:
                    if (!extraCuePaths.TryGetValue(cue, out string cachedPath) || !string.Equals(cachedPath, path, StringComparison.Ordinal))
                    {
                        extraCueClips[cue] = Resources.Load<AudioClip>(path);
                        extraCuePaths[cue] = path;
                    }
                    extraCueClips.TryGetValue(cue, out clip);
                    break;
                case BgmCueId.E1DefeatResultAndEvent:
                    if (clipE1 == null || !string.Equals(clipE1Path, path, StringComparison.Ordinal))
                    {
                        clipE1 = Resources.Load<AudioClip>(path);
                        clipE1Path = path;
                    }
                    clip = clipE1;
                    break;
                case BgmCueId.E2ClearResultAndEvent:
                    if (clipE2 == null || !string.Equals(clipE2Path, path, StringComparison.Ordinal))
                    {
                        clipE2 = Resources.Load<AudioClip>(path);
                        clipE2Path = path;
                    }
                    clip = clipE2;
                    break;
                case BgmCueId.E3EndingEvent:
                    if (clipE3 == null || !string.Equals(clipE3Path, path, StringComparison.Ordinal))
                    {
                        clipE3 = Resources.Load<AudioClip>(path);
                        clipE3Path = path;
                    }
                    clip = clipE3;
                    break;
                default:
                    clip = null;
                    break;
            }

            if (clip != null && requestAudioData && clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }
            return clip;
        }

        /// <summary>
        /// Uses the first entry for the cue, clamping selectedIndex into range and storing it back;
        /// for example, index 5 with 3 variants becomes 2. A missing entry, an empty variant list
        /// or a blank path falls back to GetDefaultPath.
        /// </summary>
        private string ResolveSelectedResourcePath(BgmCueId cue)
        {
            cue = NormalizeCue(cue);
            if (cueSelections != null)
            {
                for (int i = 0; i < cueSelections.Length; i++)
                {
                    if (cueSelections[i].cue != cue)
                    {
                        continue;
                    }

                    CueVariant[] variants = cueSelections[i].variants;
                    if (variants == null || variants.Length == 0)
                    {
                        break;
                    }

                    int selected = cueSelections[i].selectedIndex;
                    if (selected < 0)
                    {
                        selected = 0;
                    }
                    else if (selected >= variants.Length)
                    {
                        selected = variants.Length - 1;
                    }
                    cueSelections[i].selectedIndex = selected;

                    string path = variants[selected].resourcePath;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        break;
                    }
                    return path;
                }
            }

            return GetDefaultPath(cue);
        }

        /// <summary>
        /// A cue without a variant gets zero delays, so its switch begins at once with no silent
        /// gap.
        /// </summary>
        private float ResolveSelectedSwitchTimingDelay(BgmCueId cue)
        {
            CueVariant? selected = ResolveSelectedVariant(cue);
            if (!selected.HasValue)
            {
                return 0f;
            }
            return Mathf.Max(0f, selected.Value.switchTimingDelaySeconds);
        }

        private float ResolveSelectedStartDelay(BgmCueId cue)
        {
            CueVariant? selected = ResolveSelectedVariant(cue);
            if (!selected.HasValue)
            {
                return 0f;
            }
            return Mathf.Max(0f, selected.Value.startDelaySeconds);
        }

        /// <summary>
        /// The fade-in falls back to DefaultFadeSeconds when the cue has no variant.
        /// </summary>
        private float ResolveSelectedFadeInSeconds(BgmCueId cue)
        {
            CueVariant? selected = ResolveSelectedVariant(cue);
            if (!selected.HasValue)
            {
                return DefaultFadeSeconds;
            }

            return Mathf.Max(0f, selected.Value.fadeInSeconds);
        }

        /// <summary>
        /// Leaving silence (None) needs no fade-out, so it returns 0.
        /// </summary>
        private float ResolveSelectedFadeOutSeconds(BgmCueId cue)
        {
            if (cue == BgmCueId.None)
            {
                return 0f;
            }

            CueVariant? selected = ResolveSelectedVariant(cue);
            if (!selected.HasValue)
            {
                return DefaultFadeSeconds;
            }

            return Mathf.Max(0f, selected.Value.fadeOutSeconds);
        }

        /// <summary>
        /// Recomputes targets from the current settings. The active volume is written directly only
        /// when no fade, crossfade or queued switch is in progress; otherwise the running stage
        /// reaches the new target on its next tick. A queued switch gets its new target as well.
        /// </summary>
        private void ApplyUserVolumeSettingsInternal()
        {
            if (activeSource != null)
            {
                activeSourceTargetVolume = ResolveCueTargetVolume(currentCue);
                if (!isCrossfading && !isFadingOutToSilence && !isFadingInFromSilence && !hasQueuedTransition)
                {
                    activeSource.volume = activeSourceTargetVolume;
                }
            }

            if (isCrossfading)
            {
                inactiveSourceTargetVolume = ResolveCueTargetVolume(currentCue);
            }

            if (inactiveSource != null && currentCue == BgmCueId.None)
            {
                inactiveSourceTargetVolume = 0f;
                inactiveSource.volume = 0f;
            }

            if (hasQueuedTransition && queuedCue != BgmCueId.None)
            {
                queuedTargetVolume = ResolveCueTargetVolume(queuedCue);
            }
        }

        /// <summary>
        /// Product of three clamped factors; for example, inspector 0.85, user setting 0.5 and
        /// variant 1 give 0.425. A cue without a variant uses 1 for the last factor, and None is
        /// always silent.
        /// </summary>
        private float ResolveCueTargetVolume(BgmCueId cue)
        {
            if (cue == BgmCueId.None)
            {
                return 0f;
            }

            CueVariant? selectedVariant = ResolveSelectedVariant(cue);
            float selectedVariantVolume = selectedVariant.HasValue ? selectedVariant.Value.volume : DefaultVariantVolume;
            return Mathf.Clamp01(bgmVolume) *
                Mathf.Clamp01(GameSettingsState.BgmVolume) *
                Mathf.Clamp01(selectedVariantVolume);
        }

        /// <summary>
        /// Follows the same first-match and clamping rules as ResolveSelectedResourcePath,
        /// including writing the clamped index back; returns a copy of the variant, or null.
        /// </summary>
        private CueVariant? ResolveSelectedVariant(BgmCueId cue)
        {
            cue = NormalizeCue(cue);
            if (cueSelections == null)
            {
                return null;
            }

            for (int i = 0; i < cueSelections.Length; i++)
            {
                if (cueSelections[i].cue != cue)
                {
                    continue;
                }

                CueVariant[] variants = cueSelections[i].variants;
                if (variants == null || variants.Length == 0)
                {
                    return null;
                }

                int selected = cueSelections[i].selectedIndex;
                if (selected < 0)
                {
                    selected = 0;
                }
                else if (selected >= variants.Length)
                {
                    selected = variants.Length - 1;
                }

                cueSelections[i].selectedIndex = selected;
                return variants[selected];
            }

            return null;
        }

        /// <summary>
        /// Volumes of uninitialized variants become 1, and the rest are clamped to 0..1. Each
        /// variant is a struct, so the edited copy must be written back into the array.
        /// </summary>
        private void SanitizeCueSelections()
        {
            if (cueSelections == null)
            {
                return;
            }

            for (int i = 0; i < cueSelections.Length; i++)
            {
                CueVariant[] variants = cueSelections[i].variants;
                if (variants == null)
                {
                    continue;
                }

                for (int j = 0; j < variants.Length; j++)
                {
                    CueVariant variant = variants[j];
                    if (!variant.volumeInitialized)
                    {
                        variant.volume = DefaultVariantVolume;
                        variant.volumeInitialized = true;
                    }
                    else
                    {
                        variant.volume = Mathf.Clamp01(variant.volume);
                    }
                    variants[j] = variant;
                }

                cueSelections[i].variants = variants;
            }
        }

        /// <summary>
        /// B4 to B12 and unknown cues have no built-in track and return an empty path, which makes
        /// LoadSelectedClip return null.
        /// </summary>
        private static string GetDefaultPath(BgmCueId cue)
        {
            cue = NormalizeCue(cue);
            switch (cue)
            {
                case BgmCueId.A1TitleAndLoopEvent: return CueA1DefaultPath;
                case BgmCueId.B1BossHighHpAndMobPhase: return CueB1DefaultPath;
                case BgmCueId.B2BossMidHp: return CueB2DefaultPath;
                case BgmCueId.B3BossLowHp: return CueB3DefaultPath;
                case BgmCueId.B4BattlePhase:
                case BgmCueId.B5BattlePhase:
                case BgmCueId.B6BattlePhase:
                case BgmCueId.B7BattlePhase:
                case BgmCueId.B8BattlePhase:
                case BgmCueId.B9BattlePhase:
                case BgmCueId.B10BattlePhase:
                case BgmCueId.B11BattlePhase:
                case BgmCueId.B12BattlePhase:
                    return string.Empty;
                case BgmCueId.E1DefeatResultAndEvent: return CueE1DefaultPath;
                case BgmCueId.E2ClearResultAndEvent: return CueE2DefaultPath;
                case BgmCueId.E3EndingEvent: return CueE3DefaultPath;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Drops the cached clip, then preloads the new selection. If the cue is playing, it is
        /// re-queued with restartIfSame, so the same-cue and shared-battle-audio shortcuts in
        /// PlayInternal do not skip the switch.
        /// </summary>
        private bool SetCueVariantIndexInternal(BgmCueId cue, int variantIndex, bool applyImmediatelyIfCurrent)
        {
            cue = NormalizeCue(cue);
            if (cueSelections == null)
            {
                return false;
            }

            for (int i = 0; i < cueSelections.Length; i++)
            {
                if (cueSelections[i].cue != cue)
                {
                    continue;
                }

                CueVariant[] variants = cueSelections[i].variants;
                if (variants == null || variants.Length == 0)
                {
                    return false;
                }
                if (variantIndex < 0 || variantIndex >= variants.Length)
                {
                    return false;
                }

                cueSelections[i].selectedIndex = variantIndex;
                InvalidateCueCache(cue);
                PreloadCue(cue);

                if (applyImmediatelyIfCurrent && cue == currentCue)
                {
                    QueueCue(cue, restartIfSame: true);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts the variants of the first matching entry; a cue without an entry, or with a null
        /// list, counts as 0.
        /// </summary>
        private int GetCueVariantCountInternal(BgmCueId cue)
        {
            cue = NormalizeCue(cue);
            if (cueSelections == null)
            {
                return 0;
            }

            for (int i = 0; i < cueSelections.Length; i++)
            {
                if (cueSelections[i].cue != cue)
                {
                    continue;
                }

                CueVariant[] variants = cueSelections[i].variants;
                if (variants == null)
                {
                    return 0;
                }
                return variants.Length;
            }

            return 0;
        }

        /// <summary>
        /// Clearing the stored path forces the next LoadSelectedClip for the cue to call
        /// Resources.Load again.
        /// </summary>
        private void InvalidateCueCache(BgmCueId cue)
        {
            cue = NormalizeCue(cue);
            switch (cue)
            {
                case BgmCueId.A1TitleAndLoopEvent:
                    clipA1 = null;
                    clipA1Path = null;
                    break;
                case BgmCueId.B1BossHighHpAndMobPhase:
                    clipB1 = null;
                    clipB1Path = null;
                    break;
                case BgmCueId.B2BossMidHp:
                    clipB2 = null;
                    clipB2Path = null;
                    break;
                case BgmCueId.B3BossLowHp:
                    clipB3 = null;
                    clipB3Path = null;
                    break;
                case BgmCueId.B4BattlePhase:
                case BgmCueId.B5BattlePhase:
                case BgmCueId.B6BattlePhase:
                case BgmCueId.B7BattlePhase:
                case BgmCueId.B8BattlePhase:
                case BgmCueId.B9BattlePhase:
                case BgmCueId.B10BattlePhase:
                case BgmCueId.B11BattlePhase:
                case BgmCueId.B12BattlePhase:
                    extraCueClips.Remove(cue);
                    extraCuePaths.Remove(cue);
                    break;
                case BgmCueId.E1DefeatResultAndEvent:
                    clipE1 = null;
                    clipE1Path = null;
                    break;
                case BgmCueId.E2ClearResultAndEvent:
                    clipE2 = null;
                    clipE2Path = null;
                    break;
                case BgmCueId.E3EndingEvent:
                    clipE3 = null;
                    clipE3Path = null;
                    break;
            }
        }

        /// <summary>
        /// Turns the director's own listener on only when no other enabled listener sits on an
        /// active object, so a scene that brings its own listener takes over. It runs in Awake, in
        /// OnEnable and after every scene load, not every frame.
        /// </summary>
        private void RefreshFallbackListenerState()
        {
            if (!useFallbackAudioListener || fallbackListener == null)
            {
                return;
            }

            // Inactive objects are left out of the search, and the check stops at the first other
            // live listener.
            AudioListener[] allListeners = FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            bool hasOtherActiveListener = false;
            for (int i = 0; i < allListeners.Length; i++)
            {
                AudioListener listener = allListeners[i];
                if (listener == null || listener == fallbackListener)
                {
                    continue;
                }

                if (listener.enabled && listener.gameObject.activeInHierarchy)
                {
                    hasOtherActiveListener = true;
                    break;
                }
            }

            fallbackListener.enabled = !hasOtherActiveListener;
        }
    }
}
