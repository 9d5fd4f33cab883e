/*
 * After the main menu starts, every 3D-leaning audio source in a valid scene, inactive ones
 * included, gets an AcousticFilter of the menu kind, handed to the HRTF when that setting is on,
 * and the count is logged.
 */
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    /// Gives the main menu's placed sounds a filter, on the HRTF when it is on.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class Menu
    {
        private static void Postfix()
        {
            if (!Plugin.Enabled.Value) return;
            UnityEngine.AudioSource[] all = UnityEngine.Object.FindObjectsByType<UnityEngine.AudioSource>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            int placed = 0;
            foreach (UnityEngine.AudioSource src in all)
            {
                // Sources blended under half toward 3D count as unplaced and are skipped.
                if (src == null || src.spatialBlend < 0.5f) continue;
                if (!src.gameObject.scene.IsValid()) continue;
                // An existing filter is reused, so a repeated Start adds no second one.
                AcousticFilter f = src.GetComponent<AcousticFilter>() ?? src.gameObject.AddComponent<AcousticFilter>();
                f.Kind = AcousticFilter.Kinds.Menu;
                if (Plugin.Hrtf.Value)
                {
                    f.TakePanning(src.spread);
                    f.Hrtf = true;
                }
                placed++;
            }
            Plugin.Log.LogInfo("[acoustics] main menu: " + placed + " placed sounds" + (Plugin.Hrtf.Value ? " on the HRTF" : ""));
        }
    }
}
