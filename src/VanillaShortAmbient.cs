using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // A short ambient clip parented to AudioMan that ZSFX fades out one
    // second before its end, and that TimedDestruction removes at one and a
    // half clip lengths, loses its natural ending. For exactly that pairing
    // the fade is dropped and destruction waits until the clip has finished
    // at its pitch, plus two seconds.
    [HarmonyPatch(typeof(TimedDestruction), "Trigger", new System.Type[] { })]
    internal static class VanillaShortAmbient
    {
        private static int s_reports;

        private static void Prefix(TimedDestruction __instance)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null) return;
            AudioMan audio = AudioMan.instance;
            // Only clips parented directly to AudioMan are considered.
            if (audio == null || __instance.transform.parent != audio.transform) return;
            ZSFX zsfx = __instance.GetComponent<ZSFX>();
            AudioSource source = __instance.GetComponent<AudioSource>();
            if (zsfx == null || source == null || source.loop ||
                source.clip == null || !zsfx.m_fadeOutOnAwake || source.clip.length > 2f) return;
            // Matches only the exact pattern: a 1 s fade, starting 1 s before the end, with a
            // timeout of 1.5 clip lengths. Example: a 1.6 s clip has a 0.6 s fade delay and a 2.4
            // s timeout.
            if (Mathf.Abs(zsfx.m_fadeOutDuration - 1f) > 0.001f ||
                Mathf.Abs(zsfx.m_fadeOutDelay - (source.clip.length - 1f)) > 0.002f ||
                Mathf.Abs(__instance.m_timeout - source.clip.length * 1.5f) > 0.01f) return;

            zsfx.m_fadeOutOnAwake = false;
            // The pitch magnitude is floored at 0.1, so the expected length is at most ten clip
            // lengths.
            float pitch = Mathf.Max(0.1f, Mathf.Abs(source.pitch));
            float expected = source.clip.length / pitch;
            // Never shortens the timeout. Example: 1.6 s at pitch 0.8 gives 2 s, so the timeout
            // becomes max(2.4, 4.0) = 4.0.
            __instance.m_timeout = Mathf.Max(__instance.m_timeout, expected + 2f);
            if (Plugin.DebugLog.Value)
            {
                // At most 24 reports are logged.
                if (s_reports++ < 24)
                    Plugin.Log.LogInfo("[acoustics] vanilla short ambient natural completion: " +
                        source.clip.name + " clip=" + source.clip.length.ToString("F2") + "s pitch=" +
                        pitch.ToString("F2") + " expected=" + expected.ToString("F2") + "s");
            }
        }
    }
}
