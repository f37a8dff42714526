// A stand-in for the Unity engine: audio keeps its values and plays nothing; clips hold real samples;
// the microphone records a plain tone.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                m_Name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels]
            };

        internal override Object CloneAsset()
        {
            var copy = (AudioClip)base.CloneAsset();
            copy.data = (float[])data.Clone();
            return copy;
        }

        // Reads and writes wrap around the end of the clip, as in Unity.
        public bool GetData(float[] buffer, int offsetSamples)
        {
            if (data.Length == 0)
                return false;
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }

        public bool SetData(float[] buffer, int offsetSamples)
        {
            if (data.Length == 0)
                return false;
            for (int i = 0; i < buffer.Length; i++)
                data[(offsetSamples * channels + i) % data.Length] = buffer[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        [NonSerialized] float m_StartTime = -1;

        public AudioClip clip;
        public float volume = 1;
        public float pitch = 1;
        public bool mute;
        public bool loop;

        // Playing from Play until the clip's length has passed (forever when looping).
        public bool isPlaying => m_StartTime >= 0 && clip != null && (loop || Time.time - m_StartTime < clip.length / Math.Max(Math.Abs(pitch), 0.01f));

        /// <summary>
        /// Play only records Time.time, so isPlaying here speeds up and slows down with
        /// Time.timeScale, unlike Unity, whose playback ignores the time scale.
        /// </summary>
        public void Play() => m_StartTime = Time.time;

        public void Stop() => m_StartTime = -1;
    }

    public static class AudioListener
    {
        public static float volume = 1;
    }

    public static class Microphone
    {
        static AudioClip clip;
        static float startTime;

        /// <summary>A looping clip filled with a 440 Hz tone; its position follows real time.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            // The loop argument is ignored, unlike Unity, which stops recording once lengthSec is
            // filled when loop is false.
            clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            var tone = new float[clip.samples];
            for (int i = 0; i < tone.Length; i++)
                tone[i] = 0.25f * (float)Math.Sin(2 * Math.PI * 440 * i / frequency);
            clip.SetData(tone, 0);
            startTime = Time.realtimeSinceStartup;
            return clip;
        }

        public static void End(string deviceName) => clip = null;

        public static int GetPosition(string deviceName) =>
            clip == null ? 0 : (int)((long)((Time.realtimeSinceStartup - startTime) * clip.frequency) % clip.samples);
    }
}
