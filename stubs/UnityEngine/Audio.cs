// Stand-in for UnityEngine's audio classes (the engine is not on this machine): they keep the values set on
// them; nothing reaches a sound device. The host renders a source on demand with Host.Render:
//   Host.Render(AudioSource src, int frames, int channels = 2) -> float[frames * channels], interleaved.
// The chain, as the engine's mixer feeds a source's filters:
//   1. A source that is not playing (stopped, finished, or null) gives silence, and no filter runs.
//   2. Frame f stands at dspTime t0 + f / AudioSettings.outputSampleRate, t0 = the later of AudioSettings.dspTime
//      and where this source's last render ended. Frames before the start time (dspTime at Play, plus the
//      PlayDelayed delay, or the PlayScheduled time) stay silent and do not move the play position.
//   3. Other frames read the clip at the play position (linear interpolation), which then steps by
//      pitch * clip.frequency / outputSampleRate clip frames. A looping clip wraps; otherwise at its end the
//      source stops (isPlaying false, position 0) and the rest of the buffer is silent. A source without a clip
//      plays silence (a generator for its filters).
//   4. Clip channels spread to the output: same count copied, mono to every channel, many to mono averaged,
//      otherwise channel k from clip channel k (missing ones silent).
//   5. The buffer passes in turn through OnAudioFilterRead(float[] data, int channels) of every enabled
//      MonoBehaviour on the source's GameObject, in component order (found by reflection, any visibility).
//   6. Then it is scaled by the source's volume (0 when muted).
// Not modelled: distance attenuation, rolloff curves, spatial panning, panStereo, Doppler, reverb zones,
// mixer groups, voice limits (isVirtual is always false).
// AudioSettings.dspTime follows the host's frames (Time.unscaledTimeAsDouble).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }
    public enum AudioSpeakerMode { Stereo = 2 }
    public enum AudioDataLoadState { Loaded }
    public enum AudioClipLoadType { DecompressOnLoad, Streaming }
    public enum AudioReverbPreset { Generic = 1, User = 27 }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int sampleRate, numRealVoices, numVirtualVoices;
    }

    public static class AudioSettings
    {
        private static AudioConfiguration s_config = new AudioConfiguration
        { speakerMode = AudioSpeakerMode.Stereo, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };
        // The setters belong to the host (tests), standing in for the output device.
        public static int outputSampleRate { get => s_config.sampleRate; set => s_config.sampleRate = value; }
        public static AudioSpeakerMode speakerMode { get => s_config.speakerMode; set => s_config.speakerMode = value; }
        public static double dspTime => Time.unscaledTimeAsDouble;
        public static AudioConfiguration GetConfiguration() => s_config;
        public static bool Reset(AudioConfiguration config) { s_config = config; return true; }
    }

    public sealed class AudioClip : Object
    {
        private float[] m_data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; private set; }
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                m_data = new float[lengthSamples * channels],
            };
        }

        // Interleaved; offsetSamples counts frames. Reads and writes wrap around the clip's end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || loadType == AudioClipLoadType.Streaming) return false;
            for (int i = 0, k = Wrap(offsetSamples); i < data.Length; i++, k = k + 1 == m_data.Length ? 0 : k + 1) data[i] = m_data[k];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || loadType == AudioClipLoadType.Streaming) return false;
            for (int i = 0, k = Wrap(offsetSamples); i < data.Length; i++, k = k + 1 == m_data.Length ? 0 : k + 1) m_data[k] = data[i];
            return true;
        }

        private int Wrap(int frame) => (int)((((long)frame % samples) + samples) % samples) * channels;
        internal float Sample(long frame, int channel) => m_data[frame * channels + channel];
    }

    public class AudioSource : Behaviour
    {
        private AudioClip m_clip;
        [NonSerialized] private double m_pos, m_start, m_cursor;   // play state: not copied by Instantiate
        [NonSerialized] private bool m_playing;
        private readonly AnimationCurve[] m_curves = new AnimationCurve[1];

        public AudioClip clip
        {
            get => m_clip;
            set { if (!ReferenceEquals(value, m_clip)) { m_clip = value; Stop(); } }
        }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float panStereo { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public bool bypassReverbZones { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isVirtual => false;
        public bool isPlaying => m_playing;

        public int timeSamples
        {
            get => (int)m_pos;
            set { if (m_clip != null) m_pos = Math.Max(0, Math.Min(value, m_clip.samples - 1)); }
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_curves[(int)type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_curves[(int)type] ?? new AnimationCurve();

        // Play on an already playing source starts it over; otherwise it starts from the position set on it.
        public void Play() => PlayScheduled(AudioSettings.dspTime);
        public void PlayDelayed(float delay) => PlayScheduled(AudioSettings.dspTime + Math.Max(0f, delay));
        public void PlayScheduled(double time)
        {
            if (isPlaying) m_pos = 0;
            m_playing = true; m_start = time; m_cursor = AudioSettings.dspTime;
        }
        public void Stop() { m_playing = false; m_pos = 0; }

        // The engine starts a playOnAwake source when it becomes enabled, and stops a source that is disabled.
        private void OnEnable() { if (playOnAwake && m_clip != null) Play(); }
        private void OnDisable() => Stop();

        private static readonly Dictionary<Type, MethodInfo> s_filters = new Dictionary<Type, MethodInfo>();
        private static readonly object[] s_args = new object[2];

        internal float[] Render(int frames, int channels)
        {
            var buf = new float[Math.Max(0, frames) * Math.Max(1, channels)];
            if (!isPlaying || frames <= 0 || channels <= 0) return buf;
            int rate = AudioSettings.outputSampleRate;
            double t0 = Math.Max(m_cursor, AudioSettings.dspTime);
            m_cursor = t0 + (double)frames / rate;
            AudioClip c = m_clip;
            for (int f = 0; f < frames && m_playing; f++)
            {
                if (t0 + (double)f / rate < m_start || c == null) continue;
                long i0 = (long)Math.Floor(m_pos), i1 = i0 + 1;
                float w = (float)(m_pos - i0);
                if (i1 >= c.samples) i1 = loop ? 0 : -1;
                for (int k = 0; k < channels; k++)
                {
                    float s = 0f;
                    if (c.channels == channels || (channels > 1 && c.channels > 1)) { if (k < c.channels) s = Read(c, i0, i1, w, k); }
                    else if (c.channels == 1) s = Read(c, i0, i1, w, 0);
                    else { for (int j = 0; j < c.channels; j++) s += Read(c, i0, i1, w, j); s /= c.channels; }
                    buf[f * channels + k] = s;
                }
                m_pos += pitch * c.frequency / (double)rate;
                if (m_pos >= c.samples || m_pos < 0)
                {
                    if (loop) m_pos = ((m_pos % c.samples) + c.samples) % c.samples;
                    else { m_playing = false; m_pos = 0; }
                }
            }
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                if (mb == null || !mb.enabled) continue;
                MethodInfo m = Filter(mb.GetType());
                if (m == null) continue;
                s_args[0] = buf; s_args[1] = channels;
                try { m.Invoke(mb, s_args); } catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            }
            float g = mute ? 0f : volume;
            for (int i = 0; i < buf.Length; i++) buf[i] *= g;
            return buf;
        }

        private static float Read(AudioClip c, long i0, long i1, float w, int ch)
            => c.Sample(i0, ch) * (1f - w) + (i1 >= 0 ? c.Sample(i1, ch) * w : 0f);

        private static MethodInfo Filter(Type t)
        {
            if (s_filters.TryGetValue(t, out MethodInfo m)) return m;
            for (Type b = t; b != null && m == null; b = b.BaseType)
                m = b.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(float[]), typeof(int) }, null);
            return s_filters[t] = m;
        }
    }

    public static partial class Host
    {
        // Renders `frames` frames of a playing source into `channels` interleaved channels; see Audio.cs's top.
        public static float[] Render(AudioSource src, int frames, int channels = 2)
            => src == null ? new float[Math.Max(0, frames) * Math.Max(1, channels)] : src.Render(frames, channels);
    }

    public class AudioListener : Behaviour { }

    // Values start at the Generic preset's; setting them keeps them (no preset table).
    public class AudioReverbZone : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Generic;
        public float minDistance { get; set; } = 10f;
        public float maxDistance { get; set; } = 15f;
        public int room { get; set; } = -1000;
        public int roomHF { get; set; } = -100;
        public float decayTime { get; set; } = 1.49f;
        public float decayHFRatio { get; set; } = 0.83f;
        public int reflections { get; set; } = -2602;
        public float reflectionsDelay { get; set; } = 0.007f;
        public int reverb { get; set; } = 200;
        public float reverbDelay { get; set; } = 0.011f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    // Keys sorted by time (tangents are slopes per unit time); nothing here evaluates the curve (no rolloff is modelled).
    public class AnimationCurve
    {
        private readonly Keyframe[] m_keys;
        public AnimationCurve(params Keyframe[] keys)
        {
            m_keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
            Array.Sort(m_keys, (a, b) => a.time.CompareTo(b.time));
        }

        // Makes the key's in and out tangents equal: the mean of the slopes to its neighbours (weight, which
        // the plug-in passes as 0, is not modelled).
        public void SmoothTangents(int index, float weight)
        {
            int n = m_keys.Length;
            if (index < 0 || index >= n || n < 2) return;
            float sum = 0f; int parts = 0;
            if (index > 0) { sum += Slope(index - 1, index); parts++; }
            if (index < n - 1) { sum += Slope(index, index + 1); parts++; }
            float t = sum / parts;
            m_keys[index].inTangent = m_keys[index].outTangent = t;
        }

        private float Slope(int i, int j)
        {
            float dt = m_keys[j].time - m_keys[i].time;
            return dt > 0f ? (m_keys[j].value - m_keys[i].value) / dt : 0f;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
    // No mixer is modelled, so a transition changes nothing that can be heard or read.
    public class AudioMixerSnapshot : Object { public void TransitionTo(float timeToReach) { } }
}
