/*
 * Marks the sounds that AudioMan starts for random ambience and for lava, and counts how many each
 * producer starts. Two Harmony transpilers swap the single ZSFX.Play call in each producer for
 * PlayRandom or PlayLava. Those methods tag the sound's AcousticFilter, then play it. Summary
 * reports the counts and resets them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    internal static class AudioProvenance
    {
        /// <summary>
        /// Start counts since the last Summary call.
        /// </summary>
        private static int s_randomStarted, s_lavaStarted;

        /// <summary>
        /// The parameterless ZSFX.Play overload; its name and declaring type identify the call to
        /// redirect.
        /// </summary>
        private static readonly MethodInfo NativePlay = AccessTools.Method(typeof(ZSFX), nameof(ZSFX.Play), Type.EmptyTypes);
        private static readonly MethodInfo PlayRandomMethod = AccessTools.Method(typeof(AudioProvenance), nameof(PlayRandom));
        private static readonly MethodInfo PlayLavaMethod = AccessTools.Method(typeof(AudioProvenance), nameof(PlayLava));

        // A transpiler redirects the one ZSFX.Play call so the started sound
        // is marked before it plays.
        [HarmonyPatch(typeof(AudioMan), "UpdateRandomAmbient")]
        internal static class Random
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                return ReplacePlay(code, PlayRandomMethod, "AudioMan.UpdateRandomAmbient");
            }
        }

        [HarmonyPatch(typeof(AudioMan), "UpdateLavaAmbient")]
        internal static class Lava
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                return ReplacePlay(code, PlayLavaMethod, "AudioMan.UpdateLavaAmbient");
            }
        }

        internal static string Summary()
        {
            int random = s_randomStarted, lava = s_lavaStarted;
            // Each Summary covers only the starts since the previous one.
            s_randomStarted = s_lavaStarted = 0;
            return "producer calls: random ambience " + random
                            + ", positional lava " + lava;
        }

        private static IEnumerable<CodeInstruction> ReplacePlay(IEnumerable<CodeInstruction> original, MethodInfo replacement, string name)
        {
            var code = new List<CodeInstruction>(original);
            int count = 0;
            // Matching calls are counted first, so a method with none or several of them is left
            // untouched rather than partly rewritten.
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].operand is MethodInfo method
                    && method.Name == NativePlay.Name
                    && method.DeclaringType == NativePlay.DeclaringType
                    && method.GetParameters().Length == 0) count++;
            }
            if (count != 1)
            {
                Plugin.Log.LogWarning("[acoustics-source] " + name
                    + " expected one ZSFX.Play producer call; found " + count
                    + ". Leaving vanilla unchanged.");
                return code;
            }

            foreach (CodeInstruction instruction in code)
            {
                if (!(instruction.operand is MethodInfo method)
                    || method.Name != NativePlay.Name
                    || method.DeclaringType != NativePlay.DeclaringType
                    || method.GetParameters().Length != 0) continue;
                // A call to the static replacement consumes the same ZSFX that the instance call
                // would have used as its receiver, so the stack stays balanced.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = replacement;
                break;
            }
            return code;
        }

        private static void MarkAndPlay(ZSFX sfx, bool lava)
        {
            if (sfx == null) return;
            if (lava) s_lavaStarted++;
            else s_randomStarted++;
            if (Plugin.Enabled.Value)
            {
                AcousticFilter filter = sfx.GetComponent<AcousticFilter>();
                // The filter is added on first use and reused on later starts of the same sound
                // object.
                if (filter == null) filter = sfx.gameObject.AddComponent<AcousticFilter>();
                // Lava sounds are counted but marked as not random ambience, which also clears an
                // earlier mark on a reused object.
                filter.WorldRandomAmbient = !lava;
            }
            // The sound plays whether or not the plugin is enabled; only the tagging depends on
            // that setting.
            sfx.Play();
        }

        private static void PlayRandom(ZSFX sfx) { MarkAndPlay(sfx, false); }
        private static void PlayLava(ZSFX sfx) { MarkAndPlay(sfx, true); }
    }
}
