// Stand-in for the Unity engine API: audio clips and sources are data holders; nothing is heard. A source "plays" for its
// clip's length in unscaled time (Time.unscaledTime), so isPlaying and time read back as they would in the player.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public class AudioClip : Object
    {
        private int samples;
        private int frequency;

        private AudioClip()
        {
        }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: lengthSamples, channels and frequency must be greater than zero.");
            }

            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency, loadState = AudioDataLoadState.Loaded };
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        private AudioClip clipValue;
        private float volumeValue = 1f;
        private float pitchValue = 1f;
        private float spatialBlendValue;
        private bool loopValue;
        private bool playing;
        private bool paused;
        private float startPosition;
        private float startTime;
        private float oneShotEnd = float.NegativeInfinity;
        private float oneShotRemaining;

        public bool playOnAwake { get; set; } = true;
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float spatialBlend { get => spatialBlendValue; set => spatialBlendValue = Mathf.Clamp01(value); }
        public bool isPlaying => isActiveAndEnabled && !paused && (MainPlaying || Time.unscaledTime < oneShotEnd);

        public AudioClip clip
        {
            get => clipValue;
            set
            {
                if (!ReferenceEquals(clipValue, value))
                {
                    playing = false;
                    startPosition = 0f;
                    paused = paused && oneShotRemaining > 0f;
                }

                clipValue = value;
            }
        }

        public float pitch
        {
            get => pitchValue;
            set
            {
                Rebase();
                pitchValue = value;
            }
        }

        public bool loop
        {
            get => loopValue;
            set
            {
                Settle();
                if (playing && !paused && clipValue != null)
                {
                    startPosition = time;
                    startTime = Time.unscaledTime;
                }

                loopValue = value;
            }
        }

        public float time
        {
            get
            {
                if (clipValue == null)
                {
                    return 0f;
                }

                if (!playing)
                {
                    return startPosition;
                }

                float position = Position;
                if (loopValue)
                {
                    return clipValue.length > 0f ? position % clipValue.length : 0f;
                }

                return position < clipValue.length ? position : 0f;
            }
            set
            {
                Settle();
                startPosition = Mathf.Clamp(value, 0f, clipValue != null ? clipValue.length : 0f);
                startTime = Time.unscaledTime;
            }
        }

        private float Position => paused ? startPosition : startPosition + (Time.unscaledTime - startTime) * Mathf.Abs(pitchValue);
        private bool MainPlaying => playing && clipValue != null && clipValue.length > 0f && (loopValue || Position < clipValue.length);

        public void Play()
        {
            if (clipValue == null)
            {
                return;
            }

            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }

            Settle();
            bool resume = paused && playing;
            if (paused)
            {
                paused = false;
                oneShotEnd = oneShotRemaining > 0f ? Time.unscaledTime + oneShotRemaining : float.NegativeInfinity;
                oneShotRemaining = 0f;
            }

            if (!resume)
            {
                if (playing)
                {
                    startPosition = 0f;
                }

                playing = true;
            }

            startTime = Time.unscaledTime;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            startPosition = 0f;
            oneShotEnd = float.NegativeInfinity;
            oneShotRemaining = 0f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogError("PlayOneShot was called with a null AudioClip.");
                return;
            }

            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }

            float duration = pitchValue != 0f ? clip.length / Mathf.Abs(pitchValue) : float.PositiveInfinity;
            if (paused)
            {
                oneShotRemaining = Mathf.Max(oneShotRemaining, duration);
            }
            else
            {
                oneShotEnd = Mathf.Max(oneShotEnd, Time.unscaledTime + duration);
            }
        }

        private void Settle()
        {
            if (playing && !paused && !MainPlaying)
            {
                playing = false;
                startPosition = 0f;
            }
        }

        private void Rebase()
        {
            Settle();
            if (playing && !paused)
            {
                startPosition = Position;
                startTime = Time.unscaledTime;
            }
        }
    }
}
