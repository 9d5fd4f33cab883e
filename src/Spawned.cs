/*
 * Take attaches an inactive AcousticFilter to each non-GUI AudioSource under a placed location or
 * dungeon room that lacks one, removes that object's reverb zones through Room, and invalidates
 * room state. Two Harmony postfixes call it after Location.Awake and after the matching
 * DungeonGenerator.PlaceRoom overload.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace ElmeLix;

// Sounds that come with placed locations and dungeon rooms get their filter here,
// inactive to begin with, and the reverb zones they carry are removed. Sounds routed
// to the GUI mixer are left alone.
internal static class Spawned
{
    private static int s_sources, s_zones;

    internal static void Take(GameObject root)
    {
        if (!Plugin.Enabled.Value || root == null) return;
        var audio = AudioMan.instance;
        foreach (var src in root.GetComponentsInChildren<AudioSource>(true))
        {
            // Sources that already carry a filter are skipped, so calling Take again on the same
            // objects adds no duplicate filters.
            if (src == null || src.GetComponent<AcousticFilter>() != null) continue;
            if (audio != null && audio.m_guiMixer != null && src.outputAudioMixerGroup == audio.m_guiMixer) continue;
            src.gameObject.AddComponent<AcousticFilter>().Active = false;
            s_sources++;
        }
        foreach (var z in root.GetComponentsInChildren<AudioReverbZone>(true))
            if (Room.RemoveZone(z)) s_zones++;
        Room.Invalidate();
    }

    internal static string Summary()
    {
        var s = $"placed with locations: {s_sources} sounds, {s_zones} reverb zones removed";
        // The counters reset on each read, so every summary covers only the time since the
        // previous one.
        s_sources = s_zones = 0;
        return s;
    }

    [HarmonyPatch(typeof(Location), "Awake")]
    private static class AtLocation
    {
        private static void Postfix(Location __instance) => Take(__instance.gameObject);
    }

    [HarmonyPatch]
    private static class AtDungeonRoom
    {
        /// <summary>
        /// PlaceRoom is looked up by its exact parameter list so that this one overload is patched.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom",
            new[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });

        private static void Postfix(global::Room __result)
        {
            if (__result != null) Spawned.Take(__result.gameObject);
        }
    }
}
