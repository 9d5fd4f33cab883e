using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace ElmeLix
{
    /// <summary>
    /// Relative motion between the sound's point and the body hearing it. Approach raises the
    /// pitch, going away lowers it, by the speed of sound over the gap between them closing.
    /// <para>
    /// When the listener moves farther in one frame than anything can walk, the speed is not
    /// measured that frame and each sound only takes its new distance.
    /// </para>
    /// </summary>
    internal static class Doppler
    {
        // A man moves a few metres a second and a dragon not much more, so anything past this is
        // not a speed anything in the game has.
        private const float MaxSpeed = 50f;
        // A listener move in one frame too far to be any creature.
        private const float Jump = 2f;

        private static Vector3 s_lastListener;
        private static bool s_jumped;

        internal static void Frame(Vector3 listener)
        {
            // The first frame compares against the origin, so it may count as a jump.
            s_jumped = (listener - s_lastListener).sqrMagnitude > (Jump * Jump);

            s_lastListener = listener;
        }

        internal static void Update(AcousticFilter f, float dist, float dt)
        {
            // Any of these only stores the distance, leaving the last speed and shift as they
            // were; with the distance setting off the shift goes back to none.
            if (f.PrevDist < 0f || s_jumped || dt <= 1e-4f || !Plugin.RealDistance.Value)
            {
                f.PrevDist = dist;
                if (!Plugin.RealDistance.Value) f.Doppler = 1f;
                return;
            }

            // Clamped so one bad distance cannot throw the pitch far.
            float radial = Mathf.Clamp((dist - f.PrevDist) / dt, -MaxSpeed, MaxSpeed);
            f.PrevDist = dist;

            // Smoothed so the pitch glides instead of a held frame shearing it about.
            f.RadialSpeed = Mathf.Lerp(f.RadialSpeed, radial, 0.2f);
            // Positive radial speed means moving apart, giving a factor below 1.
            f.Doppler = 343f / (343f + f.RadialSpeed);
        }

        /// <summary>Applies the shift to a source that is not a ZSFX, on top of the pitch it was
        /// given elsewhere.</summary>
        internal static void ApplyOther(AcousticFilter f)
        {
            var source = f.Source;
            if (source == null) return;

            // A pitch other than the one written here was set elsewhere and becomes the new base.
            if (!f.OtherPitchKnown || Mathf.Abs(source.pitch - f.OtherWritten) > 1e-4f)
            {
                f.OtherBase = source.pitch;
                f.OtherPitchKnown = true;
            }

            float target = f.OtherBase * f.Doppler;
            // Skips the write when nothing changes, which keeps OtherWritten matching the source.
            if (Mathf.Abs(target - source.pitch) < 1e-4f) return;

            source.pitch = target;
            f.OtherWritten = target;
        }

        /// <summary>
        /// Runs right after ZSFX's own CustomUpdate has set the voice's pitch for this frame, and
        /// rewrites it from the same inputs with the shift applied.
        /// </summary>
        [HarmonyPatch(typeof(ZSFX), "CustomUpdate")]
        private static class Apply
        {
            private static void Postfix(ZSFX __instance, AudioSource ___m_audioSource)
            {
                // Filters are cached by instance id.
                int key = __instance.GetInstanceID();
                // Unity's == also catches a destroyed filter, which is then looked up again.
                if (!Filters.TryGetValue(key, out var f) || f == null)
                {
                    f = __instance.GetComponent<AcousticFilter>();
                    if (f == null) return;
                    // Cleared when large so the table stays bounded.
                    if (Filters.Count > 2048) Filters.Clear();
                    Filters[key] = f;
                }
                // With no shift, ZSFX's own pitch stands untouched.
                if (Mathf.Abs(f.Doppler - 1f) < 0.001f) return;

                var source = ___m_audioSource;
                if (source == null || !source.isPlaying) return;

                // Same sum as CustomUpdate, so the Doppler is applied once, not on top of an
                // already shifted pitch.
                float pitch = BasePitch.Invoke(__instance) * PitchModifier.Invoke(__instance);
                pitch -= pitch * MistPitch.Invoke(__instance);
                source.pitch = pitch * f.Doppler;
            }

            private static readonly AccessTools.FieldRef<ZSFX, float> BasePitch = AccessTools.FieldRefAccess<ZSFX, float>("m_basePitch");
            private static readonly AccessTools.FieldRef<ZSFX, float> PitchModifier = AccessTools.FieldRefAccess<ZSFX, float>("m_pitchModifier");
            private static readonly AccessTools.FieldRef<ZSFX, float> MistPitch = AccessTools.FieldRefAccess<ZSFX, float>("m_reverbPitchModifier");
            private static readonly Dictionary<int, AcousticFilter> Filters = new Dictionary<int, AcousticFilter>(256);
        }
    }
}
