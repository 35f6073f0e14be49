// Stand-in for the Unity engine API: video clips and players are data holders; no frame is decoded or shown. A player
// "plays" its clip for the clip's length (scaled by playbackSpeed) in game time (Time.time).
namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

    public class VideoClip : Object
    {
        private VideoClip()
        {
        }

        /// <summary>
        /// Nothing in this stub sets these, so every clip reports zero frame rate, size and length.
        /// In Unity they come from the imported video asset.
        /// </summary>
        public double frameRate { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public double length { get; private set; }
    }

    public class VideoPlayer : Behaviour
    {
        private VideoClip clipValue;
        private float playbackSpeedValue = 1f;
        private bool playing;
        private bool paused;
        private double startPosition;
        private float startTime;

        public delegate void EventHandler(VideoPlayer source);

        /// <summary>
        /// This stub never raises the event, unlike Unity, which invokes it when playback reaches
        /// the clip's end.
        /// </summary>
        public event EventHandler loopPointReached;

        public RenderTexture targetTexture { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;

        public VideoClip clip
        {
            get => clipValue;
            set
            {
                if (!ReferenceEquals(clipValue, value))
                {
                    Stop();
                }

                clipValue = value;
            }
        }

        public float playbackSpeed
        {
            get => playbackSpeedValue;
            set
            {
                if (playing && !paused)
                {
                    startPosition = Position;
                    startTime = Time.time;
                }

                playbackSpeedValue = value;
            }
        }

        private double Position => paused ? startPosition : startPosition + (Time.time - startTime) * (double)playbackSpeedValue;

        public void Play()
        {
            if (clipValue == null || !isActiveAndEnabled)
            {
                return;
            }

            bool finished = playing && !isLooping && Position >= clipValue.length;
            startPosition = !playing || finished ? 0d : Position;

            playing = true;
            paused = false;
            startTime = Time.time;
        }

        public void Pause()
        {
            if (!playing || paused)
            {
                return;
            }

            startPosition = Position;
            paused = true;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            startPosition = 0d;
        }
    }
}
