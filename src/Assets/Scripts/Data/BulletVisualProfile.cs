/*
 * A ScriptableObject asset that holds one bullet type's presentation and collision settings:
 * sprite, tint, scale, how it turns in flight, the sound it plays when fired, whether the Iai
 * clear can remove it, and the size and placement of its hit shape. The nested enums give the
 * choices for hit shape, capsule axis and orientation. Every public property is a read-only getter
 * over a serialized field, so values are set in the inspector or in the serialized asset data.
 */
using UnityEngine;
using Game.Systems;

namespace Game.Data
{
    /// <summary>
    /// The Create menu entry makes new profiles; the properties have no setters, so runtime code
    /// can read a profile but cannot change it through this class.
    /// </summary>
    [CreateAssetMenu(fileName = "BulletPresentationProfile", menuName = "Game/Bullet Presentation Profile")]
    public sealed class BulletVisualProfile : ScriptableObject
    {
        public enum HitShapeType
        {
            Circle,
            Box,
            Capsule
        }

        public enum CapsuleAxis
        {
            Vertical,
            Horizontal
        }

        public enum OrientationMode
        {
            FollowVelocity,
            SpinOnly,
            Fixed,
            FollowAcceleration
        }

        [Header("Visual")]
        [SerializeField] private Sprite sprite;
        [SerializeField] private Color color = Color.white;
        /// <summary>
        /// Min and Range clamp values only as they are typed in the inspector; values that reach
        /// the fields in other ways are not checked here.
        /// </summary>
        [Min(0.05f)]
        [SerializeField] private float scale = 1f;
        [SerializeField] private float spinDegreesPerSecond = 180f;
        [SerializeField] private OrientationMode orientationMode = OrientationMode.FollowVelocity;
        [Range(-180f, 180f)]
        [SerializeField] private float orientationOffsetDegrees = 0f;

        /// <summary>
        /// Both a cue id and a full playback spec are stored; nothing in this class picks between
        /// them or says which one wins.
        /// </summary>
        [Header("Audio")]
        [SerializeField] private SfxCueId fireSfxCue = SfxCueId.None;
        [SerializeField] private SfxPlaybackSpec fireSfx;

        [Header("Gameplay")]
        [SerializeField] private bool canBeClearedByIai = true;

        /// <summary>
        /// The settings for all three hit shapes are kept side by side, and changing HitShape
        /// leaves the other shapes' values untouched, so switching back restores them.
        /// </summary>
        [Header("Hit Shape")]
        [SerializeField] private HitShapeType hitShape = HitShapeType.Circle;
        [SerializeField] private Vector2 hitOffset = Vector2.zero;
        /// <summary>
        /// Off by default, so the hit shape keeps the sizes entered below whatever the visual Scale
        /// is.
        /// </summary>
        [SerializeField] private bool scaleHitShapeWithVisual = false;

        [Min(0.01f)]
        [SerializeField] private float circleRadius = 0.08f;

        [SerializeField] private Vector2 boxSize = new Vector2(0.16f, 0.16f);
        [Range(-180f, 180f)]
        [SerializeField] private float boxRotationDegrees = 0f;

        [Min(0.01f)]
        [SerializeField] private float capsuleRadius = 0.05f;
        [Min(0.02f)]
        [SerializeField] private float capsuleLength = 0.22f;
        [SerializeField] private CapsuleAxis capsuleAxis = CapsuleAxis.Vertical;
        [Range(-180f, 180f)]
        [SerializeField] private float capsuleRotationDegrees = 0f;

        public Sprite Sprite => sprite;
        public Color Color => color;
        public float Scale => scale;
        public HitShapeType HitShape => hitShape;
        public Vector2 HitOffset => hitOffset;
        public bool ScaleHitShapeWithVisual => scaleHitShapeWithVisual;
        public OrientationMode Orientation => orientationMode;
        public float OrientationOffsetDegrees => orientationOffsetDegrees;
        public bool CanBeClearedByIai => canBeClearedByIai;
        public float SpinDegreesPerSecond => spinDegreesPerSecond;
        public SfxCueId FireSfxCue => fireSfxCue;
        public SfxPlaybackSpec FireSfx => fireSfx;
        public float CircleRadius => circleRadius;
        public Vector2 BoxSize => boxSize;
        public float BoxRotationDegrees => boxRotationDegrees;
        /// <summary>
        /// Exposed as HitCapsuleAxis rather than CapsuleAxis, since CapsuleAxis is already the name
        /// of the nested enum.
        /// </summary>
        public CapsuleAxis HitCapsuleAxis => capsuleAxis;
        public float CapsuleRadius => capsuleRadius;
        public float CapsuleLength => capsuleLength;
        public float CapsuleRotationDegrees => capsuleRotationDegrees;
    }
}
