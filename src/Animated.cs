using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // Animation events spawn their effects here. We spawn the effect ourselves so
    // that its sound emitters follow the animated object when it moves.
    [HarmonyPatch(typeof(AnimationEffect), "Effect")]
    static class Animated
    {
        /// <summary>
        /// Returning false skips the game's Effect. When the plugin or placement is off or an
        /// argument is missing, the game's code runs.
        /// </summary>
        static bool Prefix(AnimationEffect __instance, AnimationEvent e)
        {
            if(!Plugin.Enabled.Value || !Plugin.Placement.Value || __instance == null || e == null) return true;
            var prefab = e.objectReferenceParameter as GameObject;
            // With no prefab nothing is spawned, and the original is skipped too.
            if(prefab == null) return false;

            Transform parent = null;
            string childName = e.stringParameter;
            if(!string.IsNullOrEmpty(childName))
                parent = Utils.FindChild(__instance.transform, childName);
            if(parent == null)
                parent = __instance.m_effectRoot != null
                    ? __instance.m_effectRoot : __instance.transform;

            // Spawn it ourselves at its real position.
            var fx = Object.Instantiate(prefab, parent.position, parent.rotation);
            // For an object that doesn't move, the effect stays where it spawned.
            if(!Follow.Moves(__instance.transform)) return false;

            // Inactive emitters are included. Reparenting keeps their world pose.
            foreach(var s in fx.GetComponentsInChildren<ZSFX>(true))
            {
                // Emitters with a particle system in their subtree stay where they spawned.
                if(s.GetComponentInChildren<ParticleSystem>(true) != null) continue;
                if(Follow.Networked(s.gameObject))
                    // Replicated emitters are tracked rather than reparented.
                    Follow.Track(s.transform, parent);
                else s.transform.SetParent(parent, true);
            }
            return false;
        }
    }
}
