// Stand-in for the Unity engine API: audio clips and sources are data holders; nothing is heard. A source "plays" for its
// clip's length in unscaled time (Time.unscaledTime), so isPlaying reads back as it would in the player.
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

        /// <summary>
        /// Marks the clip loaded at once and returns true; in Unity loading may run in the
        /// background, with loadState reading Loading meanwhile.
        /// </summary>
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
        private float spatialBlendValue;
        private bool playing;
        private float playEnd = float.NegativeInfinity;
        private float oneShotEnd = float.NegativeInfinity;

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float spatialBlend { get => spatialBlendValue; set => spatialBlendValue = Mathf.Clamp01(value); }
        public bool isPlaying => isActiveAndEnabled && (playing && clipValue != null && (loop || Time.unscaledTime < playEnd) || Time.unscaledTime < oneShotEnd);

        public AudioClip clip
        {
            get => clipValue;
            set
            {
                if (!ReferenceEquals(clipValue, value))
                {
                    playing = false;
                }

                clipValue = value;
            }
        }

        private float Duration(AudioClip played) => pitch != 0f ? played.length / Mathf.Abs(pitch) : float.PositiveInfinity;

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

            playing = true;
            playEnd = Time.unscaledTime + Duration(clipValue);
        }

        public void Stop()
        {
            playing = false;
            oneShotEnd = float.NegativeInfinity;
        }

        /// <summary>
        /// volumeScale is ignored in this stub; in Unity it scales the volume of this one shot.
        /// </summary>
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

            oneShotEnd = Mathf.Max(oneShotEnd, Time.unscaledTime + Duration(clip));
        }
    }
}
