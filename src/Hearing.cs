using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

internal static class Hearing
{
    // The listener, for anything that has to know where is being heard from.
    internal static Vector3 At;
    internal static Transform? Camera;

    internal static void Update(Transform listener)
    {
        // A copy taken at the last Update, and not refreshed until the next one.
        At = listener.position;

        // The listener's parent if it has one, otherwise the listener itself.
        Camera = listener.parent != null ? listener.parent : listener;
    }
}

// Two of the game's own audio switches, adjusted for the acoustic model.
//
// While room reverb is on, the game's indoor state holds only inside a shield, since rooms are handled here.
//
// The in-game pause menu does not switch to the menu snapshot, so sounds keep playing as they were. The main
// menu stays on the original.

[HarmonyPatch(typeof(AudioMan), nameof(AudioMan.SetIndoor))]
internal static class Indoor
{
    private static void Prefix(ref bool indoor)
    {
        // Only an indoor request is changed. A request for outdoor passes through unchanged.
        if (!indoor || !Plugin.Enabled.Value || !Plugin.RoomReverb.Value) return;

        Player? player = Player.m_localPlayer;
        // With no local player, indoor is always turned off.
        indoor = player != null && ShieldGenerator.IsInsideShield(player.transform.position);
    }
}

[HarmonyPatch(typeof(AudioMan), nameof(AudioMan.UpdateSnapshots))]
internal static class Paused
{
    private static void Prefix(ref bool inMenu)
    {
        // Only when no FejdStartup instance exists, a local player exists and the menu is visible.
        if (inMenu && Plugin.Enabled.Value && FejdStartup.instance == null
            && Player.m_localPlayer != null && global::Menu.IsVisible())
            inMenu = false;
    }
}
