/*
 * Lifts the placement sound of a raising TerrainOp above the ground it has just raised. The prefix
 * records the op for the duration of OnPlaced, and Place then moves the sound point up, but only
 * for that op's own placement effect.
 */
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // Remembers the TerrainOp being placed, so its placement sound can be
    // lifted above the raised ground.
    [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
    internal static class TerrainAudio
    {
        private static TerrainOp s_current;

        /// <summary>
        /// The previous op is saved here and restored by Finalizer, which Harmony also runs when
        /// OnPlaced throws, so nested placements unwind correctly.
        /// </summary>
        private static void Prefix(TerrainOp __instance, out TerrainOp __state)
        {
            __state = s_current;
            if (Plugin.Enabled.Value) s_current = __instance;
        }

        private static void Finalizer(TerrainOp __state) { s_current = __state; }

        internal static float RaisedSurfaceHeight(float originalY, float raiseDelta,
            bool hasCurrentHeight, float currentHeight)
        {
            // Ground at 10 with a raise of 2 gives 12; a current heightmap height of 12.5 wins,
            // and adding the 0.16 lift returns 12.66.
            float minimum = originalY + Mathf.Max(0f, raiseDelta);
            if (hasCurrentHeight) minimum = Mathf.Max(minimum, currentHeight);
            return minimum + 0.16f;
        }

        // The source point is raised to TerrainOp's own configured raise.
        internal static void Place(EffectList list, ref Vector3 at)
        {
            TerrainOp op = s_current;
            if (op == null || op.m_settings == null || !ReferenceEquals(list, op.m_onPlacedEffect) ||
                !op.m_settings.m_raise || op.m_settings.m_raiseDelta <= 0f) return;
            Vector3 center = op.transform.position;
            bool hasHeight = Heightmap.GetHeight(center, out float height);
            // The point is only ever raised, never lowered.
            at.y = Mathf.Max(at.y, RaisedSurfaceHeight(center.y, op.m_settings.m_raiseDelta, hasHeight, height));
        }
    }
}
