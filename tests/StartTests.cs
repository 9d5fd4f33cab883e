/*
 * Checks the plug-in's start and restart: the settings file holds 19 keys, the ears are loaded,
 * and every Harmony patch method in the assembly is applied under the plug-in's Guid. After the
 * plug-in object is destroyed its patches must be gone, and values edited in the file must be read
 * back when it loads again.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ElmeLix.Tests
{
    public class StartTests : Case
    {
        /// <summary>
        /// Patch methods are the static methods with Harmony's conventional names on types that
        /// carry the HarmonyPatch attribute.
        /// </summary>
        static MethodInfo[] PatchMethods() => typeof(Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any())
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            .Where(m => m.Name is "Prefix" or "Postfix" or "Transpiler" or "Finalizer").ToArray();

        /// <summary>
        /// Only patches whose owner is the plug-in's Guid count, so patches from other owners are
        /// ignored.
        /// </summary>
        static MethodInfo[] Applied() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Where(p => p.owner == Plugin.Guid).Select(p => p.PatchMethod).ToArray();

        [Fact]
        public void StartBindsTheSettingsLoadsTheEarsAndAppliesEveryPatch()
        {
            string cfg = File.ReadAllText(Config);
            // Counts the setting lines, which contain " = " and do not start with '#', as comments
            // do.
            Assert.Equal(19, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.True(Plugin.Enabled.Value);
            Assert.NotNull(Ears.Current);
            // Joining the methods left unapplied gives an empty string when all are applied and
            // names the missing ones when the test fails.
            Assert.Equal("", string.Join(", ", PatchMethods().Except(Applied()).Select(m => m.DeclaringType.FullName + "." + m.Name)));

            // A value changed in the file is read back at the next start.
            UnityEngine.Object.Destroy(Plugin.gameObject);
            Host.Frame();
            // Destroying the plug-in has to remove every one of its patches.
            Assert.Empty(Applied());
            File.WriteAllText(Config, cfg.Replace("Reverb strength = 1", "Reverb strength = 0.5").Replace("Doppler = true", "Doppler = false"));
            Plugin = Example.Scene.Load();
            Assert.Equal(0.5f, Plugin.ReverbStrength.Value);
            Assert.False(Plugin.DopplerOn.Value);
        }
    }
}
