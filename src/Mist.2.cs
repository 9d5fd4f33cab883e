using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    /// Undoes the game's far-distance pitch drop.
    internal static class Mist
    {
        private static readonly AccessTools.FieldRef<ZSFX, float> PitchDrop =
            AccessTools.FieldRefAccess<ZSFX, float>("m_reverbPitchModifier");

        /// Clears the pitch drop and sets a reverb mix that fits the source: the larger of
        /// the game's distance mix and one scaled by the source's own range.
        internal static void Undo(ZSFX z, AudioSource src, float dist)
        {
            // A drop of zero or less means the game set none, and nothing is changed.
            if (PitchDrop(z) <= 0f) return;
            PitchDrop(z) = 0f;
            if (!z.m_distanceReverb || src.bypassReverbZones) return;
            // Without a custom distance the reverb range is 64 m.
            float reverbRange = z.m_useCustomReverbDistance ? z.m_customReverbDistance : 64f;
            float gameMix = Mathf.Clamp01(dist / reverbRange);
            // Example: range 64, maxDistance 32, dist 16 gives gameMix 0.25 and restored 0.5 × 0.5
            // = 0.25.
            float restored = Mathf.Clamp01(src.maxDistance / reverbRange)
                * Mathf.Clamp01(dist / Mathf.Max(0.01f, src.maxDistance));
            src.reverbZoneMix = Mathf.Max(gameMix, restored);
        }
    }
}
