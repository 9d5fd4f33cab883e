using UnityEngine;

namespace ElmeLix
{
    // --- Hearing while the ear is in the water ----------------------------
    internal static class Underwater
    {
        // --- The medium, described once ----------------------------------
        //
        // Acoustic impedance Z = rho * c. The intensity carried across one
        // air/water boundary is 4 Z_air Z_water / (Z_air + Z_water)^2, and
        // the gain is its square root.
        private const float ZAir = 420f;        // rho c, sea level, ~15 C
        private const float ZWater = 1.48e6f;   // rho c, sea water
        /// <summary>
        /// The boundary formula evaluated for ZAir and ZWater, giving a gain of about 0.0337 (near
        /// -29.5 dB). It must be recomputed if either constant changes.
        /// </summary>
        internal static readonly float Gain = Mathf.Sqrt(0.0011344912f);
        internal const float Cutoff = 22000f;

        private static float s_amount;
        internal static bool ListenerBelow;

        internal static void Apply(ref float gain, ref float cutoff) { Apply(ref gain, ref cutoff, 1f); }
        internal static void Apply(ref float gain, ref float cutoff, float amount)
        {
            // Example: amount 0.5 multiplies the gain by about 0.517.
            gain *= Mathf.Lerp(1f, Gain, Mathf.Clamp01(amount));
            cutoff = Mathf.Min(cutoff, Cutoff);
        }

        // --- Continuous underwater submersion -----------------------------
        //
        // Hearing ramps across a short band below the local liquid level
        // (Hermite weight over 0.3 m). Nothing more than 4 m above the sea
        // level counts as submerged.
        private static bool High(Vector3 p)
        {
            // Without a ZoneSystem no point counts as high.
            return ZoneSystem.instance != null && p.y > ZoneSystem.instance.m_waterLevel + 4f;
        }

        internal static bool Below(Vector3 p)
        {
            // The liquid must stand at least 5 cm above the point.
            return !High(p) && Floating.GetLiquidLevel(p, 1.0f, LiquidType.All) > p.y + 0.05f;
        }

        internal static float SubmergedAmount(Vector3 p)
        {
            if (!Plugin.UnderwaterOn.Value || High(p)) return 0f;
            float a = Mathf.Clamp01((Floating.GetLiquidLevel(p, 1.0f, LiquidType.All) - p.y) / 0.30f);
            // Smoothstep; for example, 0.15 m deep gives a = 0.5 and a weight of 0.5.
            return a * a * (3f - 2f * a);
        }

        // Source-side submersion, in the same coordinates as SubmergedAmount.
        // A source belonging to a character is judged by the depth of that
        // character's head, and the listener's own submersion is taken out.

        internal static bool Muffles(Vector3 p, Transform source)
        {
            return SourceAmount(p, source) > 0f;
        }

        internal static float SourceAmount(Vector3 p, Transform source)
        {
            if (!Plugin.UnderwaterOn.Value || High(p)) return 0f;
            float level = Floating.GetLiquidLevel(p, 1f, LiquidType.All);
            float depth = level - p.y;
            // A source above the liquid is never muffled, whatever character it belongs to.
            if (depth <= 0f) return 0f;
            Character c = source != null ? source.GetComponentInParent<Character>() : null;
            // A deep source without its own character takes the nearest one.
            if (c == null && depth > 0.3f) c = CharacterAt(p);
            if (c != null)
            {
                CapsuleCollider cap = c.GetComponent<CapsuleCollider>();
                // Without a capsule, the head is taken as 1 m above the character's position.
                Vector3 headPoint = c.transform.position + Vector3.up;
                if (cap != null)
                {
                    Bounds b = cap.bounds;
                    headPoint = new Vector3(b.center.x, b.max.y, b.center.z);
                }
                depth = Floating.GetLiquidLevel(headPoint, 1f, LiquidType.All) - headPoint.y;
            }
            float f = Mathf.Clamp01(depth / 0.30f);
            // Scaled by the listener's own submersion from the last Update, so a fully submerged
            // listener hears no extra source muffling.
            return f * f * (3f - 2f * f) * (1f - s_amount);
        }

        private static Character CharacterAt(Vector3 p)
        {
            Character best = null;
            // Only characters within 2.5 m horizontally and 3 m vertically are considered.
            float bestD = 2.5f * 2.5f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                Vector3 d = c.transform.position - p;
                if (Mathf.Abs(d.y) > 3f) continue;
                d.y = 0f; float h = d.sqrMagnitude;
                if (h < bestD) { bestD = h; best = c; }
            }
            return best;
        }

        internal static void Update(Vector3 listener, float dt)
        {
            s_amount = SubmergedAmount(listener);
            ListenerBelow = s_amount > 0.5f;
            AcousticFilter.SetGlobal(Mathf.Lerp(1f, Gain, s_amount),
                AcousticMath.LogLerp(Cutoff, Cutoff, s_amount), s_amount > 0.001f);
        }

        internal static void Reset() { s_amount = 0f; ListenerBelow = false; AcousticFilter.SetGlobal(1f, Cutoff, false); }
        internal static string Summary() { return "head under water " + s_amount.ToString("P0"); }
    }
}
