using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    /// Keeps the game's indoor state only while the local player is inside a shield.
    [HarmonyPatch(typeof(AudioMan), "SetIndoor")]
    internal static class Indoor
    {
        private static void Prefix(ref bool indoor)
        {
            // Only turns indoor off, never on; an outdoor call passes through unchanged.
            if (!indoor || !Plugin.Enabled.Value || !Plugin.RoomReverb.Value) return;
            Player player = Player.m_localPlayer;
            // With no local player, indoor is turned off.
            indoor = player != null && ShieldGenerator.IsInsideShield(player.transform.position);
        }
    }
}
