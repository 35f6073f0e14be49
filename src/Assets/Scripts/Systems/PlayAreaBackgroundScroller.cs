/*
 * Positions a background sprite so that a chosen normalized point on it, from (0,0) to (1,1), sits
 * at the play-area center. The transform position is treated as the sprite's center. The caller
 * drives UpdatePhaseState each frame: a boss phase may supply its own target, duration and ease,
 * and otherwise the defaults apply. A changed target starts a new eased transition from the
 * current position. ApplyNormalizedPosition turns the normalized value into a world position and
 * clamps it so the sprite keeps covering the camera view. ResetScrollState snaps back to the
 * default, and in edit mode LateUpdate reapplies the current position.
 */
using Game.Data;
using UnityEngine;

namespace Game.Systems
{
    /// <summary>
    /// 페이즈별로 플레이 영역 배경 전체 오프셋을 목표까지 정리해 둡니다.
    /// 목표는 정규화 좌표이며, 스프라이트 크기를 기준으로 위치를 환산합니다.
    /// </summary>
    [ExecuteAlways]
    public sealed class PlayAreaBackgroundScroller : MonoBehaviour
    {
        [SerializeField] private StageTimelineData stageTimelineData;
        [SerializeField] private SpriteRenderer backgroundRenderer;
        [SerializeField] private Camera targetCamera;
        /// <summary>
        /// This is clamped to 0..1 before use, and (0.5, 0.5) centers the sprite.
        /// </summary>
        [SerializeField] private Vector2 defaultNormalizedPosition = new Vector2(0.5f, 0.5f);
        [SerializeField, Min(0f)] private float defaultTransitionSeconds = 0.35f;
        [SerializeField] private BossData.BossPhaseTransitionEase defaultEase;

        private Vector2 currentNormalizedPosition;
        private Vector2 startNormalizedPosition;
        private Vector2 targetNormalizedPosition;
        private float transitionElapsed;
        private float transitionDuration;
        private BossData.BossPhaseTransitionEase transitionEase;
        /// <summary>
        /// After the first reset, a disable followed by an enable keeps the current position
        /// instead of snapping back to the default.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// While false, the next UpdatePhaseState always captures its requested target and starts a
        /// transition.
        /// </summary>
        private bool hasTargetState;

        private void Reset()
        {
            backgroundRenderer = GetComponent<SpriteRenderer>();
            targetCamera = Camera.main;
            ResetScrollState();
        }

        private void Awake()
        {
            ResolveReferences();
            ResetScrollState();
        }

        private void OnEnable()
        {
            ResolveReferences();
            if (!initialized)
                ResetScrollState();
        }

        /// <summary>
        /// 게임을 끄지 않은 상태의 에디터 모드에서는 Update가 돌지 않을 수 있어,
        /// 매 프레임 말단에서 한 번 더 반영합니다.
        /// </summary>
        private void LateUpdate()
        {
            if (!Application.isPlaying)
            {
                // In play mode the position changes only through UpdatePhaseState or
                // ResetScrollState.
                ApplyNormalizedPosition(currentNormalizedPosition);
            }
        }

        /// <summary>
        /// 페이즈 0인 상태로 되돌립니다.
        /// </summary>
        public void ResetScrollState()
        {
            Vector2 clamped = ClampNormalized(defaultNormalizedPosition);
            currentNormalizedPosition = clamped;
            startNormalizedPosition = clamped;
            targetNormalizedPosition = clamped;
            transitionElapsed = 0f;
            transitionDuration = 0f;
            transitionEase = defaultEase;
            initialized = true;
            // Clearing this makes the next update adopt its target, with that target's duration
            // and ease, even when it equals the current one.
            hasTargetState = false;
            ApplyNormalizedPosition(currentNormalizedPosition);
        }

        /// <summary>
        /// 보스/페이즈 인덱스에 따라 목표 수치를 참조해 부드럽게 보간합니다.
        /// </summary>
        public void UpdatePhaseState(BossData bossConfig, int phaseIndex, bool hasActiveBoss, float deltaTime)
        {
            ResolveReferences();
            if (!initialized)
                ResetScrollState();

            // These defaults apply with no active boss, with no phases, or when the phase does not
            // override the scroll.
            Vector2 requestedTarget = ClampNormalized(defaultNormalizedPosition);
            float requestedSeconds = defaultTransitionSeconds;
            BossData.BossPhaseTransitionEase requestedEase = defaultEase;

            if (hasActiveBoss && bossConfig != null && bossConfig.PhaseCount > 0)
            {
                int safeIndex = Mathf.Clamp(phaseIndex, 0, bossConfig.PhaseCount - 1);
                BossData.PhaseData phase = bossConfig.GetPhase(safeIndex);
                if (phase.overrideBackgroundScroll)
                {
                    requestedTarget = ClampNormalized(phase.backgroundScrollNormalizedPosition);
                    requestedSeconds = Mathf.Max(0f, phase.backgroundScrollTransitionSeconds);
                    requestedEase = phase.backgroundScrollEase;
                }
            }

            // A new transition starts only when the target moves by more than 0.001 in normalized
            // units. A change of duration or ease alone, with the same target, does not restart
            // anything.
            if (!hasTargetState || (targetNormalizedPosition - requestedTarget).sqrMagnitude > 0.000001f)
            {
                // Starting from the current position lets a retarget in mid-transition continue
                // without a jump.
                startNormalizedPosition = currentNormalizedPosition;
                targetNormalizedPosition = requestedTarget;
                transitionElapsed = 0f;
                transitionDuration = requestedSeconds;
                transitionEase = requestedEase;
                hasTargetState = true;
            }

            if (transitionDuration <= 0.0001f)
            {
                // A duration of 0.0001 s or less snaps straight to the target.
                currentNormalizedPosition = targetNormalizedPosition;
            }
            else
            {
                // Elapsed time is capped at the duration, and a negative deltaTime adds nothing.
                // For example, after 0.175 s of a 0.35 s transition the raw progress is 0.5, which
                // EaseOut turns into 0.75.
                transitionElapsed = Mathf.Min(transitionDuration, transitionElapsed + Mathf.Max(0f, deltaTime));
                float rawProgress = Mathf.Clamp01(transitionElapsed / transitionDuration);
                float easedProgress = EvaluateEase(transitionEase, rawProgress);
                currentNormalizedPosition = Vector2.LerpUnclamped(startNormalizedPosition, targetNormalizedPosition, easedProgress);
            }

            ApplyNormalizedPosition(currentNormalizedPosition);
        }

        private void ResolveReferences()
        {
            if (backgroundRenderer == null)
                backgroundRenderer = GetComponent<SpriteRenderer>();

            if (targetCamera == null)
                targetCamera = Camera.main;
        }

        /// <summary>
        /// 스프라이트 크기를 기준으로 정규화 입력(0~1)을 월드 위치로 환산하고, 화면 밖이 드러나지 않도록 보정합니다.
        /// </summary>
        private void ApplyNormalizedPosition(Vector2 normalizedPosition)
        {
            if (backgroundRenderer == null || backgroundRenderer.sprite == null || targetCamera == null)
                return;

            Sprite sprite = backgroundRenderer.sprite;
            Transform tr = backgroundRenderer.transform;
            Vector3 scale = tr.lossyScale;
            float spriteWidth = sprite.rect.width / sprite.pixelsPerUnit * Mathf.Abs(scale.x);
            float spriteHeight = sprite.rect.height / sprite.pixelsPerUnit * Mathf.Abs(scale.y);
            if (spriteWidth <= 0.0001f || spriteHeight <= 0.0001f)
                return;

            // If the camera bounds are unavailable, the background is left where it is.
            if (!PlayAreaLayoutUtility.TryGetCameraWorldBounds(
                    targetCamera,
                    out float left,
                    out float right,
                    out float bottom,
                    out float top))
                return;

            float cameraCenterX = (left + right) * 0.5f;
            float cameraCenterY = (bottom + top) * 0.5f;

            // With a valid stage play-area range, the horizontal center follows that range. The
            // vertical center always stays at the camera center.
            if (stageTimelineData != null && stageTimelineData.PlayAreaXMax > stageTimelineData.PlayAreaXMin)
            {
                cameraCenterX = (stageTimelineData.PlayAreaXMin + stageTimelineData.PlayAreaXMax) * 0.5f;
            }

            float finalPosX = cameraCenterX - (Mathf.Clamp01(normalizedPosition.x) - 0.5f) * spriteWidth;
            float finalPosY = cameraCenterY - (Mathf.Clamp01(normalizedPosition.y) - 0.5f) * spriteHeight;

            // 배경이 화면 밖까지 스크롤되지 않도록 최종 위치를 보정.
            float minPosX = right - spriteWidth * 0.5f;
            // The clamp keeps the sprite's edges at or beyond the camera's edges. For example,
            // with a view from -5 to 5 and a width of 14, the position stays within -2..2. A
            // sprite narrower than the view gives min > max, and the clamp is skipped.
            float maxPosX = left + spriteWidth * 0.5f;
            float minPosY = top - spriteHeight * 0.5f;
            float maxPosY = bottom + spriteHeight * 0.5f;

            if (minPosX <= maxPosX)
            {
                finalPosX = Mathf.Clamp(finalPosX, minPosX, maxPosX);
            }

            if (minPosY <= maxPosY)
            {
                finalPosY = Mathf.Clamp(finalPosY, minPosY, maxPosY);
            }

            tr.position = new Vector3(finalPosX, finalPosY, tr.position.z);
        }

        private static Vector2 ClampNormalized(Vector2 value)
        {
            return new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
        }

        /// <summary>
        /// The t = 0.5 values are Linear 0.5, EaseIn 0.25, EaseInOut (smoothstep) 0.5 and EaseOut
        /// 0.75. Any unlisted enum value uses EaseOut.
        /// </summary>
        private static float EvaluateEase(BossData.BossPhaseTransitionEase ease, float t)
        {
            t = Mathf.Clamp01(t);
            switch (ease)
            {
                case BossData.BossPhaseTransitionEase.Linear:
                    return t;
                case BossData.BossPhaseTransitionEase.EaseIn:
                    return t * t;
                case BossData.BossPhaseTransitionEase.EaseInOut:
                    return t * t * (3f - 2f * t);
                case BossData.BossPhaseTransitionEase.EaseOut:
                default:
                    return 1f - (1f - t) * (1f - t);
            }
        }
    }
}
