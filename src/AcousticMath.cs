/*
 * Shared acoustic helpers: occlusion strength clamped to 0..1.5 (or 0 when occlusion is off), and
 * interpolation on a log scale.
 */
using UnityEngine;

namespace ElmeLix
{
    internal static class AcousticMath
    {
        internal const float FilterStage = 1.5538f;

        internal static float OcclusionStrength
        {
            get
            {
                return Plugin.Occlusion.Value ? Mathf.Clamp(Plugin.OcclusionStrength.Value, 0f, 1.5f)
                                              : 0f;
            }
        }

        /// <summary>
        /// Halfway from 100 to 10000 gives 1000, not 5050. Both inputs must be positive for the
        /// logarithms to be finite.
        /// </summary>
        internal static float LogLerp(float from, float to, float amount)
        {
            return Mathf.Exp(Mathf.Lerp(Mathf.Log(from), Mathf.Log(to), amount));
        }
    }
}
