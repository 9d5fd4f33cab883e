/*
 * Harmony prefixes mark a humanoid as the current owner, with an optional bone or world point,
 * while it equips, unequips, uses, picks up or drops an item, and matching finalizers clear it.
 * Follow.Owner acts as a claim: only the outermost patched call takes it, and its state flag tells
 * the finalizer whether to release.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    internal static class Equip
    {
        private static bool Take(Humanoid h, Transform bone = null, Vector3? point = null)
        {
            // A non-null Follow.Owner means an enclosing patched call already holds the claim, so
            // this call returns false and leaves the outer data untouched.
            if (!Plugin.Enabled.Value || h == null || Follow.Owner != null)
                return false;

            Follow.Owner  = h.transform;
            Spots.Owner   = h.transform;
            Spots.Bone    = bone;
            // HasPoint tells a missing point apart from a real Vector3.zero, because Point falls
            // back to default.
            Spots.HasPoint = point.HasValue;
            Spots.Point    = point ?? default;
            return true;
        }

        private static void Release(bool taken)
        {
            // Returning early when nothing was taken stops a nested finalizer from wiping the
            // outer call's owner.
            if (!taken) return;
            Follow.Owner = null;
            Spots.Clear();
        }

        private static VisEquipment Vis(Humanoid h) => h != null ? h.GetComponent<VisEquipment>() : null;

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Equipping
        {
            private static void Prefix(Humanoid __instance, out bool __state)
                => __state = Take(__instance);

            /// <summary>
            /// Harmony runs finalizers even when the original method throws, so the claim is
            /// released on errors too.
            /// </summary>
            private static void Finalizer(bool __state) => Release(__state);
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class Unequipping
        {
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
            {
                // The back-slot bone is used if there is one. Otherwise the point falls back to
                // one unit above the humanoid's position.
                var bone = Spots.BackSlot(Vis(__instance), item);
                __state = bone != null
                    ? Take(__instance, bone)
                    : Take(__instance, point: __instance != null ? __instance.transform.position + Vector3.up : (Vector3?)null);
            }

            private static void Finalizer(bool __state) => Release(__state);
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class Using
        {
            private static void Prefix(Humanoid __instance, out bool __state)
                => __state = Take(__instance, Vis(__instance)?.m_helmet);

            private static void Finalizer(bool __state) => Release(__state);
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class PickingUp
        {
            private static void Prefix(Humanoid __instance, GameObject go, out bool __state)
                => __state = Take(__instance, point: go != null ? (Vector3?)go.transform.position : null);

            private static void Finalizer(bool __state) => Release(__state);
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static class Dropping
        {
            private static void Prefix(Humanoid __instance, out bool __state)
                => __state = Take(__instance, Vis(__instance)?.m_rightHand);

            private static void Finalizer(bool __state) => Release(__state);
        }
    }
}
