/*
 * Once, on the first ZNetScene Awake while enabled, adds a switched-off AcousticFilter to sound
 * prefabs, so their copies start with one. A first pass covers ZSFX prefabs that have an
 * AudioSource. A second covers other mostly-spatial AudioSources not routed to the interface
 * mixer. The pass and the time it took are logged.
 */
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // Once, when the scene first loads: every spatial sound prefab gets an inactive filter.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class Prefabs
    {
        private static bool s_done;
        private static void Postfix()
        {
            // With the mod off, s_done stays false, so a later Awake can still run it.
            if (s_done || !Plugin.Enabled.Value) return;
            s_done = true;
            long began = System.Diagnostics.Stopwatch.GetTimestamp();
            // The game's sound effect prefabs.
            int added = 0;
            foreach (ZSFX zsfx in Resources.FindObjectsOfTypeAll<ZSFX>())
            {
                // A scene that isn't valid marks an asset prefab, not a live object. Existing
                // filters are skipped so none is added twice.
                if (zsfx == null || zsfx.gameObject.scene.IsValid() || zsfx.GetComponent<AudioSource>() == null || zsfx.GetComponent<AcousticFilter>() != null) continue;
                zsfx.gameObject.AddComponent<AcousticFilter>().Active = false;
                added++;
            }
            // The other spatial sources on prefabs, except those playing through the interface mixer.
            int others = 0;
            AudioMan audio = AudioMan.instance;
            foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                // A spatialBlend under 0.5 is mostly 2D and is left alone.
                if (s == null || s.gameObject.scene.IsValid() || s.spatialBlend < 0.5f) continue;
                if (audio != null && audio.m_guiMixer != null && s.outputAudioMixerGroup == audio.m_guiMixer) continue;
                // ZSFX objects were handled in the first pass.
                if (s.GetComponent<ZSFX>() != null || s.GetComponent<AcousticFilter>() != null) continue;
                s.gameObject.AddComponent<AcousticFilter>().Active = false;
                others++;
            }
            Plugin.Log.LogInfo("[acoustics] filter added to " + added + " sound prefabs and " + others + " other placed sources in " + ((System.Diagnostics.Stopwatch.GetTimestamp() - began) * 1e3 / System.Diagnostics.Stopwatch.Frequency).ToString("F1") + " ms");
        }
    }
}
