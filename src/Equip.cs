/*
 * Harmony patches on five Humanoid item actions. While the original method runs, each points
 * Follow and Spots at the acting character, and at a bone or a world point where the patch gives
 * one. Each prefix passes to its finalizer, through __state, whether it took ownership, and only
 * then does the finalizer release it. Take refuses while Follow.Owner is set, so a patched call
 * nested inside another leaves the outer call's state in place.
 */
using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

// Follow and Spots are filled only for the length of the patched call.
static class Equip
{
    /// <summary>
    /// Returns false without touching anything when the plugin is disabled, the character is null,
    /// or another call already owns Follow.
    /// </summary>
    static bool Take(Humanoid h, Transform bone = null, Vector3? point = null)
    {
        if (!Plugin.Enabled.Value || h == null || Follow.Owner != null) return false;
        Follow.Owner = h.transform;
        Spots.Owner = h.transform;
        Spots.Bone = bone;
        Spots.HasPoint = point.HasValue;
        Spots.Point = point ?? Vector3.zero;
        return true;
    }

    /// <summary>
    /// Called from finalizers, which Harmony runs even when the original throws, so the shared
    /// state is cleared either way.
    /// </summary>
    static void Release(bool taken)
    {
        if (!taken) return;
        Follow.Owner = null;
        Spots.Clear();
    }

    static VisEquipment Vis(Humanoid h) => h != null ? h.GetComponent<VisEquipment>() : null;

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static class Equipping
    {
        static void Prefix(Humanoid __instance, out bool __state)
            => __state = Take(__instance);
        static void Finalizer(bool __state) => Release(__state);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    static class Unequipping
    {
        // The back slot bone of the item, when it has one.
        static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
        {
            // When the back slot gives no bone, the fallback point sits one unit above the
            // character.
            Transform bone = Spots.BackSlot(Vis(__instance), item);
            // Otherwise a point just above the character's position.
            __state = bone != null
                ? Take(__instance, bone)
                : Take(__instance, null, __instance != null ? __instance.transform.position + Vector3.up : (Vector3?)null);
        }
        static void Finalizer(bool __state) => Release(__state);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    static class Using
    {
        // Using an item sounds from the helmet bone.
        static void Prefix(Humanoid __instance, out bool __state)
            => __state = Take(__instance, Vis(__instance)?.m_helmet);
        static void Finalizer(bool __state) => Release(__state);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    static class PickingUp
    {
        static void Prefix(Humanoid __instance, GameObject go, out bool __state)
            => __state = Take(__instance, null, go != null ? go.transform.position : (Vector3?)null);
        static void Finalizer(bool __state) => Release(__state);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    static class Dropping
    {
        /// <summary>
        /// Dropping sounds from the right-hand bone, or from no bone when the character has no
        /// VisEquipment.
        /// </summary>
        static void Prefix(Humanoid __instance, out bool __state)
            => __state = Take(__instance, Vis(__instance)?.m_rightHand);
        static void Finalizer(bool __state) => Release(__state);
    }
}
