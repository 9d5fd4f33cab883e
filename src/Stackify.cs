/*
 * Harmony patches that reach into another mod by looking its type up by name, so nothing links to
 * that mod at compile time. The Opening prefix records the container and whether this plugin is
 * enabled. While that is set, the Near postfix moves the mod's position to the chest's top, the
 * PlayNow prefix records the mixer group of the prefab's first audio source, and the ZSFX.Play
 * prefix points each 3D source's filter at the chest. Restore puts the recorded group back on a
 * source.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace ElmeLix
{
    // While the Stackify Effects mod plays a container's opening sound, its sounds are placed at the chest's
    // top and shaped by the chest. The patches apply only while that mod is loaded.
    internal static class Stackify
    {
        private const string Type = "WiresStackify.StackifyEffects";

        // Set by the Prefix only while the mod is loaded; the Finalizer clears them, exception or not.
        private static bool s_active;
        private static Container s_chest;
        private static AudioMixerGroup s_group;

        internal static bool Active => s_active;

        /// <summary>
        /// Does nothing when no group was recorded.
        /// </summary>
        internal static void Restore(AudioSource src)
        {
            if (s_group != null)
                src.outputAudioMixerGroup = s_group;
        }

        [HarmonyPatch]
        private static class Opening
        {
            /// <summary>
            /// When Prepare returns false, Harmony skips this patch class, so it does nothing
            /// without the other mod.
            /// </summary>
            private static bool Prepare() => AccessTools.TypeByName(Type) != null;
            private static MethodBase TargetMethod() =>
                AccessTools.Method(AccessTools.TypeByName(Type), "PlayContainerOpening");

            private static void Prefix(Container container)
            {
                s_active = Plugin.Enabled.Value;
                s_chest = s_active ? container : null;
            }

            /// <summary>
            /// Finalizer runs even if the opening method throws, so this state never outlives one
            /// call.
            /// </summary>
            private static void Finalizer()
            {
                s_active = false;
                s_group = null;
                s_chest = null;
            }
        }

        // While active, with placement on, its Near() gives the chest's top.
        [HarmonyPatch]
        private static class Near
        {
            private static bool Prepare() => AccessTools.TypeByName(Type) != null;
            private static MethodBase TargetMethod() =>
                AccessTools.Method(AccessTools.TypeByName(Type), "Near");

            private static void Postfix(Vector3 source, ref Vector3 __result)
            {
                // When active with placement on, the original result is always replaced: with the
                // chest's top when it is found, else with the source argument.
                if (s_active && Plugin.Placement.Value)
                    __result = s_chest != null && Area.TopOf(s_chest.transform, out Vector3 top) ? top : source;
            }
        }

        [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.Play))]
        private static class ChestPlay
        {
            /// <summary>
            /// This class is patched directly on ZSFX.Play and has no Prepare, so it is always
            /// applied. It returns at once unless an opening is under way.
            /// </summary>
            private static void Prefix(ZSFX __instance)
            {
                if (!s_active || s_chest == null || __instance == null)
                    return;
                AudioSource src = __instance.GetComponent<AudioSource>();
                // Mostly 2D sources, with a spatialBlend under 0.5, are left alone.
                if (src == null || src.spatialBlend < 0.5f)
                    return;
                AcousticFilter f = AcousticFilter.For(src);
                f.ShapeRoot = s_chest.transform;
                f.AreaKnown = false;
                f.LocalizedEvent = false;
            }
        }

        [HarmonyPatch]
        private static class PlayNow
        {
            private static bool Prepare() => AccessTools.TypeByName(Type) != null;
            private static MethodBase TargetMethod() =>
                AccessTools.Method(AccessTools.TypeByName(Type), "PlayNow");

            private static void Prefix(GameObject prefab)
            {
                if (!s_active)
                    return;
                AudioSource a = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                // The search includes inactive children. A missing prefab or source clears the
                // recorded group.
                s_group = a != null ? a.outputAudioMixerGroup : null;
            }
        }
    }
}
