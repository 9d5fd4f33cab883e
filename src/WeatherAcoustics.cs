/*
 * Small pure helpers that turn roof and opening measurements into weights, gains and cutoffs for
 * weather sound. None of them keeps state, and each clamps its inputs into range first.
 */
using UnityEngine;

namespace ElmeLix
{
    internal static class WeatherAcoustics
    {
        // Rational falloff with distance below the roof: one half at 4.5 m.
        internal static float RoofImpactWeight(float verticalDistance)
        {
            float d = Mathf.Max(0f, verticalDistance);
            // 9 m below the roof gives 0.2.
            return 1f / (1f + d * d / (4.5f * 4.5f));
        }

        internal static float RoofRainPresence(float builtRoof, float enclosure)
        {
            float builtShelter = Mathf.Clamp01(builtRoof * 2f);
            float covered = Mathf.Clamp01(Mathf.Max(enclosure, builtShelter * 0.45f));
            // builtRoof 0.25 gives shelter 0.5; with enclosure 0.1 the coverage is max(0.1, 0.225)
            // = 0.225, so presence is 0.1125. Without built roof the presence is zero, whatever
            // the enclosure.
            return builtShelter * covered;
        }

        internal static void BlendRoof(float exteriorGain, float exteriorCutoff,
            float roofPresence, out float gain, out float cutoff)
        {
            float t = Mathf.Clamp01(roofPresence);
            // Roof presence only raises gain and cutoff toward Room's roof values, never below the
            // exterior reading.
            gain = Mathf.Lerp(exteriorGain, Mathf.Max(exteriorGain, Room.RoofGain), t);
            cutoff = AcousticMath.LogLerp(exteriorCutoff, Mathf.Max(exteriorCutoff, Room.RoofCutoff), t);
        }

        // The larger of the open share and the opening's apparent size.
        internal static float OpeningGain(float share, float radius, float distance)
        {
            float fromShare = Mathf.Sqrt(Mathf.Clamp01(share));
            float fromAperture = radius > 0f ?
                Mathf.Clamp01(radius / Mathf.Max(0.25f, Mathf.Max(0f, distance) + 0.35f * radius)) : 0f;
            return Mathf.Max(fromShare, fromAperture);
        }
    }
}
