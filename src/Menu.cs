/*
 * Once the main menu's Start has run, scans every AudioSource, inactive ones included, and marks
 * as menu sounds those in the menu's own scene that are mostly 3D and have a clip. A source whose
 * filter already has another role keeps that role. With HRTF on, each marked source also passes
 * its spread to the filter as panning.
 */
using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

/// Puts the main menu's own placed sounds on the acoustic filter once the menu has started.
[HarmonyPatch(typeof(FejdStartup), "Start")]
internal static class Menu
{
    private static void Postfix(FejdStartup __instance)
    {
        // Without a valid menu scene, nothing can be told apart as a menu sound.
        if (!Plugin.Enabled.Value || __instance == null) return;
        var menuScene = __instance.gameObject.scene;
        if (!menuScene.IsValid()) return;

        int converted = 0;
        foreach (var audio in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (audio == null) continue;
            // This only logs; it does not change whether the source is marked.
            if (audio.gameObject.name == "Amb_MainMenu")
                Plugin.Log.LogInfo("[acoustics-menu] Amb_MainMenu: clip " + (audio.clip != null ? audio.clip.name : "NULL") +
                    ", scene " + audio.gameObject.scene.name + ", menu scene " + menuScene.name +
                    ", spatial " + audio.spatialBlend.ToString("F2") + ", playOnAwake " + audio.playOnAwake);
            if (audio.gameObject.scene != menuScene) continue;
            // A spatialBlend below 0.5 means the source is mostly 2D.
            if (audio.spatialBlend < 0.5f) continue;
            if (audio.clip == null) continue;

            // A sound already given another role keeps it.
            var existing = audio.GetComponent<AcousticFilter>();
            if (existing != null && (existing.Voice || existing.Kind == AcousticFilter.Kinds.Ocean ||
                existing.Kind == AcousticFilter.Kinds.Ambient || existing.Kind == AcousticFilter.Kinds.Outside ||
                existing.WorldRandomAmbient)) continue;

            var f = existing ?? AcousticFilter.For(audio);
            f.Kind = AcousticFilter.Kinds.Menu;
            if (Plugin.Hrtf.Value)
            {
                f.TakePanning(audio.spread);
                f.Hrtf = true;
            }
            // Counts only sources that were marked as menu sounds.
            converted++;
        }
        Plugin.Log.LogInfo($"[acoustics] main menu: {converted} placed menu-scene sounds" + (Plugin.Hrtf.Value ? " on the HRTF" : ""));
    }
}
