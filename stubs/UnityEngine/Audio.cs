// Stand-in for the Unity engine's audio (AudioClip, AudioSource, UnityEngine.Audio.AudioMixerGroup).
// Nothing is heard: a clip keeps its samples, and a source keeps its settings, whether it plays and
// a list of every one-shot it was asked to play, for the example and tests to read.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            System.Array.Copy(source, 0, data, offsetSamples * channels, System.Math.Min(source.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] target, int offsetSamples)
        {
            System.Array.Copy(data, offsetSamples * channels, target, 0, System.Math.Min(target.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every PlayOneShot, in order: the clip, its volume scale and the source's pitch then.</summary>
        public readonly List<(AudioClip clip, float volume, float pitch)> OneShots = new List<(AudioClip, float, float)>();

        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public float spread;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool loop;
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public float time;

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip oneShot, float volumeScale) => OneShots.Add((oneShot, volumeScale, pitch));
    }
}
