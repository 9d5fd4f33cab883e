/*
 * Scales a sound's pitch by its filter's Doppler factor. Directions.Step sets that factor from the
 * smoothed range rate as Speed / (Speed + rate), so receding at the 50 clamp gives 350 / 400 =
 * 0.875. Filters of kind Other go through ApplyOther, which keeps its own base pitch. Sounds
 * driven by ZSFX get the factor in a postfix that rebuilds the pitch from that component's private
 * fields after each CustomUpdate.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ElmeLix {
  // Applies the Doppler factor on top of the pitch vanilla computes.
  internal static class Doppler {
    internal const float Speed = 350f;
    internal const float MaxSpeed = 50f;
    internal const float Jump = 2f;

    internal static void ApplyOther(AcousticFilter f) {
      AudioSource src = f.Source;
      if (src == null) return;
      // A pitch other than the one last written means something else changed it, so that becomes
      // the new base; the first call adopts whatever is set.
      if (!f.OtherPitchKnown || Mathf.Abs(src.pitch - f.OtherWritten) > 0.0001f) {
        f.OtherBase = src.pitch;
        f.OtherPitchKnown = true;
      }
      float pitch = f.OtherBase * f.Doppler;
      if (Mathf.Abs(pitch - src.pitch) < 0.0001f) return;
      src.pitch = pitch;
      f.OtherWritten = pitch;
    }

    // Private fields read once per type rather than per component.
    static readonly AccessTools.FieldRef<ZSFX, float> BasePitch =
      AccessTools.FieldRefAccess<ZSFX, float>("m_basePitch");
    static readonly AccessTools.FieldRef<ZSFX, float> PitchModifier =
      AccessTools.FieldRefAccess<ZSFX, float>("m_pitchModifier");
    static readonly AccessTools.FieldRef<ZSFX, float> MistPitch =
      AccessTools.FieldRefAccess<ZSFX, float>("m_reverbPitchModifier");

    [HarmonyPatch(typeof(ZSFX), "CustomUpdate")]
    private static class Apply {
      private static readonly Dictionary<int, AcousticFilter> Filters =
        new Dictionary<int, AcousticFilter>(256);

      private static void Postfix(ZSFX __instance, AudioSource ___m_audioSource) {
        int id = __instance.GetInstanceID();
        AcousticFilter f;
        if (!Filters.TryGetValue(id, out f) || f == null) {
          f = __instance.GetComponent<AcousticFilter>();
          if (f == null) return;
          if (Filters.Count > 2048) Filters.Clear(); // destroyed-instance churn
          Filters[id] = f;
        }
        if (Mathf.Abs(f.Doppler - 1f) < 0.001f) return;
        AudioSource source = ___m_audioSource;
        if (source == null || !source.isPlaying) return;
        // Base times modifier, less the mist share: 1.0 × 1.1 = 1.1, minus 10% gives 0.99, then ×
        // 0.875.
        float pitch = BasePitch(__instance) * PitchModifier(__instance);
        pitch -= pitch * MistPitch(__instance);
        source.pitch = pitch * f.Doppler;
      }
    }
  }
}
