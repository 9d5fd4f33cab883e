/*
 * Mixes gain and cutoff readings from several rays by weighting energies rather than amplitudes.
 * Squared gains and high-band energies are averaged, and SpectralPaths.Decode turns them back into
 * one gain and cutoff.
 */
using UnityEngine;

namespace ElmeLix
{
    internal static class ThreeRayTransmission
    {
        internal static void Blend(float gainA, float cutoffA, float gainB, float cutoffB, float shareB,
            out float gain, out float cutoff)
        {
            float clampedShare = Mathf.Clamp01(shareB);
            // shareB is clamped to 0 to 1, so 0 gives reading A alone and 1 gives reading B alone.
            float a = (1f - clampedShare) * gainA * gainA + clampedShare * gainB * gainB;
            float b = (1f - clampedShare) * SpectralPaths.HighEnergy(gainA, cutoffA) +
                clampedShare * SpectralPaths.HighEnergy(gainB, cutoffB);
            SpectralPaths.Decode(a, b, out gain, out cutoff);
        }

        internal static float IndirectAmplitude(float coverage)
        {
            // Coverage 0.25 gives 0.5.
            return Mathf.Sqrt(Mathf.Clamp01(coverage));
        }

        internal static void Combine(float g0, float c0, float g1, float c1, float g2, float c2,
            bool hit0, bool hit1, bool hit2, out float gain, out float cutoff, out float coverage)
        {
            // The first ray weighs one half and the other two a quarter each.
            float a = 0.5f * g0 * g0 + 0.25f * g1 * g1 + 0.25f * g2 * g2;
            float b = 0.5f * SpectralPaths.HighEnergy(g0, c0) + 0.25f * SpectralPaths.HighEnergy(g1, c1) +
                0.25f * SpectralPaths.HighEnergy(g2, c2);
            SpectralPaths.Decode(a, b, out gain, out cutoff);
            // Coverage uses the same weights over which rays hit, so a hit on the first ray alone
            // gives 0.5.
            coverage = (hit0 ? 0.5f : 0f) + (hit1 ? 0.25f : 0f) + (hit2 ? 0.25f : 0f);
        }
    }
}
