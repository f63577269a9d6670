// Stand-in for Unity's audio (AudioClip, AudioSource, AudioListener): nothing is heard, but clips
// keep their length and samples, and a source plays through its clip in Time.unscaledTime at its
// pitch, so isPlaying and time behave as in Unity.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create needs a positive length, channel count and frequency");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        // Interleaved samples from offsetSamples on; returns false if they do not fit.
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioListener : AudioBehaviour
    {
        static float gain = 1f;

        public static float volume { get => gain; set => gain = Mathf.Clamp01(value); }
        // While paused no source advances.
        public static bool pause { get; set; }
    }

    public sealed class AudioSource : AudioBehaviour
    {
        AudioClip playing;
        float position;   // seconds into the clip
        float stamp;      // Time.unscaledTime when position was last brought up to date
        bool started, paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying { get { Advance(); return started && !paused; } }

        public float time
        {
            get { Advance(); return started ? position : 0f; }
            set { Advance(); position = Mathf.Max(0f, value); }
        }

        public void Play()
        {
            playing = clip;
            started = playing != null;
            paused = false;
            position = 0f;
            stamp = Time.unscaledTime;
        }

        public void Stop() { started = false; paused = false; position = 0f; }

        public void Pause() { Advance(); if (started) paused = true; }

        // Moves the play position on by the time passed, ending the clip or wrapping it when looping.
        void Advance()
        {
            float now = Time.unscaledTime;
            float passed = now - stamp;
            stamp = now;
            if (!started || paused || AudioListener.pause || passed <= 0f) return;
            position += passed * Mathf.Abs(pitch);
            float length = playing.length;
            if (position < length) return;
            if (loop && length > 0f) position %= length;
            else { started = false; position = 0f; }
        }
    }
}
