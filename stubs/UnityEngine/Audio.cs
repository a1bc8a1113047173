// Stand-in for the Unity engine (UnityEngine): audio — AudioSource, AudioClip, AudioSettings. Nothing
// is mixed or heard: a source keeps its settings and its play state (a clip that does not loop stops
// once its length has passed in engine time; a source without a clip plays until stopped); OnAudioFilterRead is never called by the engine here —
// a test plays the audio thread's part by calling a component's OnAudioFilterRead itself.
using System;

namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
        /// <summary>The audio clock, which here is the engine's unscaled time.</summary>
        public static double dspTime => Time.unscaledTime;
    }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private float[] _data;
        internal PCMReaderCallback reader;
        internal PCMSetPositionCallback setPosition;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>Streamed clips take their samples from the reader callback, which nothing calls here.</summary>
        public bool isStreamed { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip
            {
                name = name ?? "",
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                isStreamed = stream,
                reader = pcmreadercallback,
                setPosition = pcmsetpositioncallback,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples starting at sample frame <paramref name="offsetSamples"/> (wrapping around).</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples starting at sample frame <paramref name="offsetSamples"/> (wrapping around).</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float _volume = 1f;
        private int _playFrame;

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool isPlaying { get; private set; }
        /// <summary>Seconds into the clip.</summary>
        public float time { get; set; }

        /// <summary>
        /// Starts the clip from the beginning. Without a clip the source still plays (the filters on
        /// its GameObject would generate the sound) until stopped.
        /// </summary>
        public void Play()
        {
            isPlaying = true;
            time = 0f;
            _playFrame = Time.frameCount;
        }
        public void Stop() { isPlaying = false; time = 0f; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { isPlaying = true; _playFrame = Time.frameCount; }
        public void PlayOneShot(AudioClip oneShot) { }
        public void PlayOneShot(AudioClip oneShot, float volumeScale) { }

        // Advances the play head with engine time.
        private void Update()
        {
            if (!isPlaying || clip == null || Time.frameCount <= _playFrame) return;
            time += Time.unscaledDeltaTime * Math.Abs(pitch);
            if (clip.length <= 0f || time < clip.length) return;
            if (loop) time %= clip.length;
            else { isPlaying = false; time = 0f; }
        }
    }
}
