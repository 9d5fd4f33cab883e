using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

// Takes the proximity voice chat stream's own distance muffling out and
// runs the stream through this mod's filter instead, so a body of water, a
// wall and a distance filter a voice the way they filter any other sound.
// See AcousticFilter.Voice.
internal static class VoiceChat
{
    const string Stream = "ProximityVoiceChat.Voice.Audio.PeerVoiceStream";
    static FieldInfo s_source;

    // PeerVoiceStream.BuildSource is private, so the attachment is done
    // after it runs, reading its _source field. Patched as a target resolved
    // at run time so nothing binds when the voice chat mod is absent.
    [HarmonyPatch]
    static class Build
    {
        /// <summary>
        /// Returning false skips the patch entirely when the type, field or method is not found.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;
        static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName(Stream);
            if (t == null) return null;
            // Cached here so Postfix can read it; Postfix only runs if this lookup succeeded.
            s_source = AccessTools.Field(t, "_source");
            if (s_source == null) return null;
            return AccessTools.Method(t, "BuildSource");
        }

        static void Postfix(object __instance)
        {
            // Unity's overloaded null check also rejects a destroyed source that the pattern match
            // would accept.
            if (!(s_source.GetValue(__instance) is AudioSource src) || src == null) return;
            // The hook runs this mod's own filter on every voice stream,
            // including other people's.
            var f = src.GetComponent<AcousticFilter>() ?? src.gameObject.AddComponent<AcousticFilter>();
            f.Voice = true;
            Plugin.Log.LogInfo($"[acoustics] voice chat: {src.name} handled here (HRTF, muffling)");
        }
    }

    // The stream's own muffle request is overridden to full cutoff and full
    // volume while the mod and its voice chat setting are on, so its distance
    // curve never drives a lowpass on top of this mod's. An underground room and a body of water
    // are still applied to every stream through AcousticFilter.
    [HarmonyPatch]
    static class NoMuffle
    {
        static bool Prepare() => TargetMethod() != null;
        static MethodBase TargetMethod()
        {
            var t = AccessTools.TypeByName(Stream);
            return t == null ? null : AccessTools.Method(t, "SetMuffle");
        }

        /// <summary>
        /// The parameter names must match the target's exactly for Harmony to bind them.
        /// </summary>
        static void Prefix(ref float targetCutoff, ref float targetVolume)
        {
            if (!Plugin.Enabled.Value || !Plugin.VoiceChatOn.Value) return;
            // 22000 Hz and volume 1 are the same unfiltered values the global filter uses.
            targetCutoff = 22000f;
            targetVolume = 1f;
            // Leaves targetEnabled as requested.
        }
    }
}
