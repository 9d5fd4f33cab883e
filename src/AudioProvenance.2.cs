/*
 * Rewrites the one parameterless ZSFX.Play call inside AudioMan.UpdateRandomAmbient and
 * AudioMan.UpdateLavaAmbient so that it goes through PlayRandom or PlayLava. Those wrappers count
 * the call, tag the sound's AcousticFilter as random or lava world ambient when the plugin is
 * enabled, and then play it. If a method holds anything other than exactly one such call, it is
 * left unchanged and a warning is logged.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // Tag two non-creature sources at their original Play sites. The filter
    // component on the instance carries the source class through the common
    // ZSFX.Play path.
    internal static class AudioProvenance
    {
        /// <summary>
        /// These count every wrapped call, even while the plugin is disabled. Summary reads them
        /// and resets them to zero, so each summary reports only the calls made since the previous
        /// one.
        /// </summary>
        static int s_randomStarted, s_lavaStarted;
        internal static string Summary()
        {
            int random = s_randomStarted, lava = s_lavaStarted;
            s_randomStarted = s_lavaStarted = 0;
            return "producer calls: random ambience " + random + ", positional lava " + lava;
        }

        /// <summary>
        /// Matching on an empty parameter list keeps any Play overload that takes arguments from
        /// being rewritten.
        /// </summary>
        static readonly MethodInfo NativePlay =
            AccessTools.Method(typeof(ZSFX), "Play", System.Type.EmptyTypes);
        static readonly MethodInfo PlayRandomMethod =
            AccessTools.Method(typeof(AudioProvenance), "PlayRandom");
        static readonly MethodInfo PlayLavaMethod =
            AccessTools.Method(typeof(AudioProvenance), "PlayLava");

        static IEnumerable<CodeInstruction> ReplacePlay(
            IEnumerable<CodeInstruction> original, MethodInfo replacement, string name)
        {
            var list = new List<CodeInstruction>(original);
            int count = 0;
            // The first pass only counts matches, so that an unexpected method body is found
            // before anything in it is changed.
            for (int i = 0; i < list.Count; i++)
            {
                var operand = list[i].operand as MethodInfo;
                if (operand != null && operand.Name == NativePlay.Name &&
                    operand.DeclaringType == NativePlay.DeclaringType &&
                    operand.GetParameters().Length == 0) count++;
            }
            if (count != 1)
            {
                Plugin.Log.LogWarning("[acoustics-source] " + name +
                    " expected one ZSFX.Play producer call; found " + count + ". Leaving vanilla unchanged.");
                return list;
            }
            foreach (var instruction in list)
            {
                var operand = instruction.operand as MethodInfo;
                if (operand != null && operand.Name == NativePlay.Name &&
                    operand.DeclaringType == NativePlay.DeclaringType &&
                    operand.GetParameters().Length == 0)
                {
                    // Call replaces a possible callvirt, because the ZSFX receiver already on the
                    // stack becomes the single argument of the static wrapper.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    break;
                }
            }
            return list;
        }

        static void MarkAndPlay(ZSFX sfx, bool lava)
        {
            // A null sfx returns here without being counted or played.
            if (sfx == null) return;
            if (lava) s_lavaStarted++; else s_randomStarted++;
            if (Plugin.Enabled.Value)
            {
                var af = sfx.GetComponent<AcousticFilter>();
                if (af == null) af = sfx.gameObject.AddComponent<AcousticFilter>();
                // Both flags are written on every call, so a reused instance takes the tag of its
                // latest producer.
                af.WorldLavaAmbient = lava;
                af.WorldRandomAmbient = !lava;
            }
            sfx.Play();
        }

        static void PlayRandom(ZSFX sfx) { MarkAndPlay(sfx, false); }
        static void PlayLava(ZSFX sfx) { MarkAndPlay(sfx, true); }

        [HarmonyPatch(typeof(AudioMan), "UpdateRandomAmbient")]
        internal static class Random
        {
            // Only the ZSFX.Play producer call becomes the marking wrapper;
            // the rest of the method is left untouched.
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            { return ReplacePlay(code, PlayRandomMethod, "AudioMan.UpdateRandomAmbient"); }
        }

        [HarmonyPatch(typeof(AudioMan), "UpdateLavaAmbient")]
        internal static class Lava
        {
            // Only the ZSFX.Play producer call becomes the marking wrapper.
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            { return ReplacePlay(code, PlayLavaMethod, "AudioMan.UpdateLavaAmbient"); }
        }
    }
}
