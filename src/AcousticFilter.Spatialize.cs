using UnityEngine;

namespace ElmeLix
{
    public sealed partial class AcousticFilter
    {
        // Renders a stereo callback through the measured ear set. The pair is split into mid and,
        // for a stereo clip, side; both take the same gain ramp, occlusion lowpass, air and ground
        // dip as the plain path, then the mid goes through both ears' filters toward the
        // direction and the side is added back to the left and taken from the right.
        private unsafe void Spatialize(float[] data, int channels, float tg, float tc)
        {
            int frames = data.Length / channels;
            // Unprimed (a snap, silence, or the plain path last time): every stage starts over
            // from this callback, since the plain path left left/right history, not mid/side.
            bool start = !m_primed, stereo = Stereo;
            bool airOn = AirFilter(frames, start);
            bool dipOn = DipFilter(frames, start);
            SmoothOcclusion(frames, tg, tc, out float g0, out float g1, out float a);
            float[] buffer = t_mono;
            if (buffer == null || buffer.Length < 2 * frames) t_mono = buffer = new float[2 * frames];
            fixed (float* p = data, mono = buffer)
            {
                float* side = mono + frames;
                // The lowpass stages start at the first sample, so nothing rises from zero.
                if (start)
                {
                    m_mono = m_mono2 = 0.5f * (p[0] + p[1]);
                    m_side = m_side2 = stereo ? 0.5f * (p[0] - p[1]) : 0f;
                }
                float m1 = m_mono, m2 = m_mono2, s1 = m_side, s2 = m_side2;
                float invFrames = 1f / frames, dg = g1 - g0;
                for (int n = 0, i = 0; n < frames; n++, i += channels)
                {
                    float g = g0 + dg * n * invFrames;
                    m1 += a * (0.5f * (p[i] + p[i + 1]) - m1);
                    m2 += a * (m1 - m2);
                    mono[n] = m2 * g;
                    if (!stereo) continue;
                    s1 += a * (0.5f * (p[i] - p[i + 1]) - s1);
                    s2 += a * (s1 - s2);
                    side[n] = s2 * g;
                }
                m_mono = m1; m_mono2 = m2; m_side = s1; m_side2 = s2;
                // Mid and side use the air and dip histories of channels 0 and 1.
                if (airOn)
                    fixed (float* tp = m_airTaps, hp = m_airHistory)
                    {
                        Air(mono, 1, frames, tp, hp, m_airGroups);
                        if (stereo) Air(side, 1, frames, tp, hp + 15, m_airGroups);
                    }
                if (dipOn)
                    fixed (float* cp = m_dip, sp = m_dipState)
                    {
                        Dip(mono, 1, frames, cp, sp);
                        if (stereo) Dip(side, 1, frames, cp, sp + 2);
                    }
                // A wide source is heard less from one direction: width 1 or strength 0 leaves
                // both ears the same dry impulse.
                float amount = Mathf.Clamp01(Strength * (1f - Width));
                Ears ears = Ears.Current;
                if (ears != null)
                    m_ears.Process(ears, mono, stereo ? side : null, p, frames, m_dx, m_dy, m_dz, amount, start);
                else
                    for (int n = 0; n < frames; n++)
                    {
                        float s = stereo ? side[n] : 0f;
                        p[2 * n] = mono[n] + s;
                        p[2 * n + 1] = mono[n] - s;
                    }
            }
            m_primed = true;
        }
    }
}
