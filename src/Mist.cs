using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

/// Clears a sound's reverb pitch drop when it lands outdoors and sets its `reverbZoneMix` from its distance.
internal static class Mist
{
    private static readonly AccessTools.FieldRef<ZSFX, float> PitchDrop = AccessTools.FieldRefAccess<ZSFX, float>("m_reverbPitchModifier");

    /// Resets the reverb pitch drop, and where the sound uses distance reverb, sets its `reverbZoneMix`
    /// from how far away it is relative to its reverb distance and range.
    internal static void Undo(ZSFX z, AudioSource src, float dist)
    {
        // A drop of zero or less has nothing to undo, so this runs once per drop.
        if (PitchDrop(z) <= 0) return;
        PitchDrop(z) = 0f;
        if (!z.m_distanceReverb || src.bypassReverbZones) return;
        // 64 when no custom distance is set; with range 64 and dist 32, near is 0.5.
        float range = z.m_useCustomReverbDistance ? z.m_customReverbDistance : 64f;
        float near = Mathf.Clamp01(dist / range);
        // The 0.01 floor keeps a zero maxDistance from dividing by zero.
        float far = Mathf.Clamp01(src.maxDistance / range) * Mathf.Clamp01(dist / Mathf.Max(0.01f, src.maxDistance));
        src.reverbZoneMix = Mathf.Max(near, far);
    }
}
