/*
 * When enabled, replaces the camera listener update by keeping the audio listener at its parent's
 * origin.
 */
using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateListner))]
static class Listener
{
    private static bool Prefix(AudioListener ___m_listner)
    {
        if (!Plugin.Enabled.Value || ___m_listner == null)
        {
            return true;
        }

        ___m_listner.transform.localPosition = Vector3.zero;
        // Returning false makes Harmony skip the game's own update.
        return false;
    }
}
