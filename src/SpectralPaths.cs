using UnityEngine;

namespace ElmeLix;

// Path candidates carry both normalised amplitude and high-frequency intensity response:
// those quantities cascade along one route, but add as energies across alternate routes.
internal static class SpectralPaths
{
    private const float Frequency = 2000f;     // band edge the response is measured at
    private const float Bypass = 20000f;       // treated as the unfiltered path

    private static int s_sampleRate = 48000;
    private static double s_bandK = BandK(48000);
    private static double BandK(int rate)
        => 2 * (1 - System.Math.Cos(2 * System.Math.PI * System.Math.Min(Frequency, rate * 0.49) / rate));
    internal static void SetSampleRate(int rate)
    {
        // Rates outside 8000 to 384000 are ignored. An unchanged rate skips the recomputation.
        if (rate < 8000 || rate > 384000 || rate == s_sampleRate) return;
        s_sampleRate = rate;
        s_bandK = BandK(rate);
    }

    // Power response at the band edge of two cascaded one-pole low-passes at this cutoff.
    internal static float Response(float cutoff)
    {
        if (cutoff >= Bypass) return 1f;
        double rate = s_sampleRate;
        // The cutoff is floored at 1 before it becomes the one-pole coefficient k.
        double k = 1 - System.Math.Exp(-9.76281324760449 * System.Math.Max(1d, cutoff) / rate);
        double k2 = k * k, d = k2 + (1 - k) * s_bandK;
        if (d <= 0) return 0f;
        // One stage passes k^2 / (k^2 + (1 - k) bandK) in power. Squaring that accounts for the
        // second stage.
        double s = k2 / d; return (float)(s * s);
    }

    internal static float HighEnergy(float gain, float cutoff) => gain * gain * Response(cutoff);
    internal static void Add(float gain, float cutoff, ref float dc, ref float high)
    { dc += gain * gain; high += HighEnergy(gain, cutoff); }

    // Inverse of Response: the cutoff whose stages pass this fraction of the band-edge energy.
    private static float CutoffFor(float fraction)
    {
        if (fraction >= 1f) return 22000f;
        if (fraction <= 0f) return 1f;
        double rate = s_sampleRate, bandK = s_bandK;
        double s = System.Math.Sqrt(fraction);
        double sb = s * bandK;
        double root = System.Math.Sqrt(sb * sb + 4 * s * bandK * (1 - s));
        double k = 2 * s * bandK / (root + sb);
        // The clamp keeps k inside (0, 1) so that the log below stays finite.
        k = System.Math.Min(0.99999999999999, System.Math.Max(1e-14, k));
        double cutoff = -rate * System.Math.Log(1 - k) / 9.76281324760449;
        // Results at or past Bypass snap to 22000 or 19999, whichever has a response nearer the
        // requested fraction.
        if (cutoff >= Bypass)
        {
            float edge = Response(19999f);
            return System.Math.Abs(fraction - 1f) < System.Math.Abs(fraction - edge) ? 22000f : 19999f;
        }
        return (float)System.Math.Max(1, cutoff);
    }

    // Turn summed low and high energies back into a gain and a cutoff.
    internal static void Decode(float low, float high, out float gain, out float cutoff)
    {
        float energy = Mathf.Max(0f, low);
        // Energy above 1 is scaled down to 1, and high is scaled with it so their ratio survives.
        // Low 2 and high 1 become 1 and 0.5.
        float scale = energy > 1f ? 1f / energy : 1f;
        low = Mathf.Min(1f, energy);
        // High may not exceed low, so the fraction passed to CutoffFor never goes above 1.
        high = Mathf.Clamp(high * scale, 0f, low);
        gain = Mathf.Sqrt(low);
        // Near-silent paths are reported as unfiltered instead of dividing by almost nothing.
        if (low <= 1e-12f)
        {
            cutoff = 22000f;
            return;
        }
        cutoff = CutoffFor(high / low);
    }

    // Two stages one after the other along the same route.
    internal static void Cascade(float aGain, float aCut, float bGain, float bCut, out float gain, out float cutoff)
    {
        // Along one route energies multiply, while Combine adds them. Gains 0.6 and 0.8 on bypass
        // combine to 0.36 + 0.64, which gives gain 1.
        float low = aGain * aGain * bGain * bGain;
        float high = HighEnergy(aGain, aCut) * HighEnergy(bGain, bCut);
        Decode(low, high, out gain, out cutoff);
    }

    // Two alternate routes, added as energies.
    internal static void Combine(float aGain, float aCut, float bGain, float bCut, out float gain, out float cutoff)
    {
        float low = 0f, high = 0f;
        Add(aGain, aCut, ref low, ref high);
        Add(bGain, bCut, ref low, ref high);
        Decode(low, high, out gain, out cutoff);
    }
}
