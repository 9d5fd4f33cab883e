using System;
using UnityEngine;

namespace ElmeLix;

// How much a sound that passes the edge of an obstacle is still heard behind it, and how the bending changes
// its tone.

internal static class FresnelEdge
{
    /// <summary>
    /// Speed of sound, in metres per second.
    /// </summary>
    private const float Speed = 343f;
    private const float Highest = 8f;

    // Fresnel integrals, by Simpson's rule at 0.005.
    private const float Step = 0.02f;
    /// <summary>
    /// 0 to 8 in steps of 0.02 gives 400 intervals and 401 entries. Entry 0 stays 0, since both
    /// integrals start at 0.
    /// </summary>
    private const int Count = 401;
    private const float MidFrequency = 2000f;
    private static readonly float[] CosIntegral;
    private static readonly float[] SinIntegral;

    static FresnelEdge()
    {
        CosIntegral = new float[Count];
        SinIntegral = new float[Count];

        double cos = 0, sin = 0;
        for (int i = 1; i < Count; i++)
        {
            // h5 is 0.02 / 4 = 0.005, the Simpson spacing. The weights below are 1, 4, 2, 4, 1.
            double a = (i - 1) * (double)Step, b = i * (double)Step, h5 = (b - a) / 4;
            double c = 0, s = 0;
            for (int j = 0; j <= 4; j++)
            {
                double t = a + j * h5;
                double x = Math.PI * t * t / 2;
                int w = j == 0 || j == 4 ? 1 : j == 2 ? 2 : 4;
                c += w * Math.Cos(x);
                s += w * Math.Sin(x);
            }
            cos += c * h5 / 3;
            sin += s * h5 / 3;
            CosIntegral[i] = (float)cos;
            SinIntegral[i] = (float)sin;
        }
    }

    private static float Sample(float[] values, float v)
    {
        float f = Mathf.Clamp(Mathf.Abs(v), 0, Highest) / Step;
        // Capped at Count - 2, so i + 1 stays in range. At v = 8, f = 400 and i = 399, and the
        // lerp returns entry 400.
        int i = Mathf.Min((int)f, Count - 2);
        float e = Mathf.Lerp(values[i], values[i + 1], Mathf.Clamp01(f - i));
        // Both integrals are odd, so a negative argument uses the mirrored value.
        return v < 0 ? -e : e;
    }

    // C and S of t and of 0.5, so that C(-t) = -C + 0.5 and S(-t) = -S - 0.5.
    internal static void Field(float v, out float real, out float imaginary)
    {
        float c = Sample(CosIntegral, v), s = Sample(SinIntegral, v);
        real = 0.5f * (1 + c + s);
        imaginary = 0.5f * (s - c);
    }

    internal static void PathDistances(float directLength, float fraction, out float d1, out float d2)
    {
        d1 = directLength * fraction;
        d2 = directLength * (1 - fraction);
    }

    internal static float Parameter(float clearance, float d1, float d2, float frequency)
    {
        // With the edge at either end there is no bending, and the parameter is 0.
        if (d1 <= 0 || d2 <= 0) return 0;
        float path = Mathf.Max(0.001f, d1 * d2);

        // h above, with lambda = speed / frequency.
        float index = 2 * (d1 + d2) * frequency / (Speed * path);
        return clearance * Mathf.Sqrt(index);
    }

    // |P|^2, with P = wallGain + (1 - wallGain) F, where F is the edge's field, clamped to one.
    internal static float Intensity(float clearance, float d1, float d2, float frequency, float transmission)
    {
        Field(Parameter(clearance, d1, d2, frequency), out float c, out float s);
        float bare = Mathf.Clamp01(transmission);
        float pr = bare + (1 - bare) * c, pi = (1 - bare) * s;
        return Mathf.Clamp01((pr * pr + pi * pi));
    }

    // The low and mid bands are taken through the edge separately, the mid one scaled by the same response
    // the straight path used.
    internal static void Transfer(float clearance, float d1, float d2, float wallGain, float wallCutoff,
        out float gain, out float cutoff, out float bentFraction)
    {
        float transmission = Mathf.Clamp01(wallGain);
        // The mid band gets through the wall less, by the wall's own low-pass response.
        float midTransmission = transmission * Mathf.Sqrt(SpectralPaths.Response(wallCutoff));

        float low = Intensity(clearance, d1, d2, 125, transmission);
        float mid = Intensity(clearance, d1, d2, MidFrequency, midTransmission);

        // The mid band is capped at the low one, so the bent sound never comes out brighter.
        SpectralPaths.Decode(low, Mathf.Min(low, mid), out gain, out cutoff);
        bentFraction = Mathf.Clamp01((1 - gain) * (1 - transmission));
    }
}
