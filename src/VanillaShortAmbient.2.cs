using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

// Valheim marks short non-looping AudioMan ambients with
// ZSFX.m_fadeOutOnAwake, then TimedDestruction waits only 1.5 * nominal
// playback. A lowered pitch therefore gets cut before the clip tail
// finishes. If their fade settings are the normalized signature, suppress
// that early cut and leave the object alive until the pitch-adjusted clip
// completes. Ordinary stops vary from the signature, so their behavior is
// unchanged.
[HarmonyPatch(typeof(TimedDestruction), "Trigger", new System.Type[0])]
internal static class VanillaShortAmbient
{
    static int s_reports;

    static void Prefix(TimedDestruction __instance)
    {
        if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null) return;
        var am = AudioMan.instance;
        if (am == null || __instance.transform.parent != am.transform) return;
        var zsfx = __instance.GetComponent<ZSFX>();
        var src = __instance.GetComponent<AudioSource>();
        if (zsfx == null || src == null || src.loop || src.clip == null || !zsfx.m_fadeOutOnAwake) return;
        // Clips longer than two seconds keep the game's own timing.
        if (src.clip.length > 2f) return;
        // All three must match the short-ambient signature: a one second fade starting one second
        // before the clip ends, and a timeout of 1.5 times the clip.
        if (Mathf.Abs(zsfx.m_fadeOutDuration - 1f) > .001f ||
            Mathf.Abs(zsfx.m_fadeOutDelay - (src.clip.length - 1f)) > .002f ||
            Mathf.Abs(__instance.m_timeout - src.clip.length * 1.5f) > .01f)
            return;
        zsfx.m_fadeOutOnAwake = false;
        // Pitch is floored at 0.1 so a zero or tiny pitch can't make the wait infinite; a negative
        // pitch uses its magnitude. A 1 s clip at pitch 0.5 gives 2 s expected and a timeout of 4
        // s.
        var pitch = Mathf.Max(.1f, Mathf.Abs(src.pitch));
        var expected = src.clip.length / pitch;
        // Never shortens the original timeout.
        __instance.m_timeout = Mathf.Max(__instance.m_timeout, expected + 2f);
        if (Plugin.DebugLog.Value)
        {
            // Capped at 24 lines so frequent ambients don't flood the log.
            if (s_reports++ < 24) Plugin.Log.LogInfo($"[acoustics] vanilla short ambient natural completion: {src.clip.name} clip={src.clip.length:F2}s pitch={pitch:F2} expected={expected:F2}s");
        }
    }
}
