using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // Animation-event effects: the vanilla handler spawns the effect at the
    // node but leaves it in world space. When the animated object moves, the
    // effect's sound children are parented to that node so they follow it.
    // Sounds that are part of a particle system stay where they are.
    [HarmonyPatch(typeof(AnimationEffect), "Effect")]
    internal static class Animated
    {
        static bool Prefix(AnimationEffect __instance, AnimationEvent e)
        {
            if (!Plugin.Enabled.Value || __instance == null || e == null) return true;
            var go = e.objectReferenceParameter as GameObject;
            // A missing effect prefab swallows the event instead of letting the vanilla handler
            // run on it.
            if (go == null) return false;

            Transform anchor = null;
            string anchorName = e.stringParameter;
            if (!string.IsNullOrEmpty(anchorName))
                anchor = Utils.FindChild(__instance.transform, anchorName);
            if (anchor == null)
                anchor = __instance.m_effectRoot
                    ? __instance.m_effectRoot
                    : __instance.transform;

            var inst = Object.Instantiate(go, anchor.position, anchor.rotation);
            // For a stationary object the world-space instance is kept as it is; returning false
            // stops the vanilla handler from spawning a second copy.
            if (!Follow.Moves(__instance.transform)) return false;

            foreach (var sfx in inst.GetComponentsInChildren<ZSFX>(true))
                if (sfx.GetComponent("ParticleSystem") == null) sfx.transform.SetParent(anchor, true);

            return false;
        }
    }
}
