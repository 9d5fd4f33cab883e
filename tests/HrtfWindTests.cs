// Issues 3 and 4: the per-ear render through the ear set (HRTF) and the wind's downwind/upwind
// correction, run from the plug-in's start with world sounds played through the game's ZSFX.
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Example.Scene;

namespace ElmeLix.Tests
{
    public class HrtfWindTests : Case
    {
        // Looping world sounds in the open around a player at the origin (ears at 1.6 m, facing +z).
        static ZSFX[] Open(params Vector3[] at)
        {
            Ground();
            Player(Vector3.zero);
            // The game's sound prefab, given its inactive filter when the scene loads (Prefabs), and its instances.
            GameObject prefab = Host.Asset(Sound("s", Vector3.zero, null, true, false).gameObject);
            AccessTools.StaticFieldRefAccess<bool>(typeof(Prefabs), "s_done") = false;
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            AccessTools.StaticFieldRefAccess<bool>(typeof(Prefabs), "s_done") = false;
            ZSFX[] z = Array.ConvertAll(at, p => UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity).GetComponent<ZSFX>());
            foreach (ZSFX s in z) s.Play();
            Run(30, z);
            return z;
        }

        // Per-ear RMS of a render, and how many samples the right ear lags the left (cross-correlation peak).
        static (float l, float r, int lag) Ears(ZSFX z)
        {
            float[] d = Host.Render(z.GetComponent<AudioSource>(), 4800);
            double l = 0, r = 0, best = double.MinValue;
            int lag = 0;
            for (int i = 0; i < d.Length; i += 2) { l += d[i] * d[i]; r += d[i + 1] * d[i + 1]; }
            for (int k = -40; k <= 40; k++)
            {
                double s = 0;
                for (int i = 50; i < 4750; i++) s += d[2 * i] * d[2 * (i + k) + 1];
                if (s > best) { best = s; lag = k; }
            }
            return ((float)Math.Sqrt(l / 4800), (float)Math.Sqrt(r / 4800), lag);
        }

        [Fact]
        public void ASoundIsLouderAndEarlierAtTheEarFacingIt()
        {
            ZSFX[] z = Open(new Vector3(-5f, 1.6f, 0f), new Vector3(5f, 1.6f, 0f), new Vector3(0f, 1.6f, 5f));
            var (l, r, lag) = Ears(z[0]);
            Assert.True(l > 3f * r && lag >= 28 && lag <= 35, $"left: L {l} R {r} lag {lag}");
            (l, r, lag) = Ears(z[1]);
            Assert.True(r > 3f * l && lag <= -28 && lag >= -35, $"right: L {l} R {r} lag {lag}");
            (l, r, lag) = Ears(z[2]);
            Assert.True(Math.Abs(l - r) < 0.02f * l && lag == 0, $"ahead: L {l} R {r} lag {lag}");
        }

        // Strength 0 goes through the ear set with only its dry tap; HRTF off takes the plain path.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NoPerEarDifferenceAtStrengthZeroOrWithHrtfOff(bool hrtf)
        {
            if (hrtf) Plugin.HrtfStrength.Value = 0f;
            else Plugin.Hrtf.Value = false;
            ZSFX z = Open(new Vector3(-5f, 1.6f, 0f))[0];
            Assert.Equal(hrtf, z.GetComponent<AcousticFilter>().Hrtf);
            float[] d = Host.Render(z.GetComponent<AudioSource>(), 4800);
            for (int i = 0; i < d.Length; i += 2) Assert.Equal(d[i], d[i + 1]);
            Assert.True(d[0] != 0f);
        }

        [Fact]
        public void AfterTheOutputRateChangesItRendersThroughTheRebuiltSet()
        {
            ZSFX z = Open(new Vector3(-5f, 1.6f, 0f))[0];
            AudioSettings.outputSampleRate = 44100;
            Run(20, z);
            for (int i = 0; i < 250 && ElmeLix.Ears.Current.Rate != 44100; i++) Thread.Sleep(20);
            Assert.Equal(44100, ElmeLix.Ears.Current.Rate);
            Run(10, z);
            // 31.5 samples between the ears at 48 kHz are 29 at 44.1 kHz.
            var (l, r, lag) = Ears(z);
            Assert.True(l > 3f * r && lag >= 27 && lag <= 31, $"L {l} R {r} lag {lag}");
        }

        [Fact]
        public void AMonoCallbackPassesThePlainPathUnspatialized()
        {
            ZSFX z = Open(new Vector3(-5f, 1.6f, 0f))[0];
            AudioSource src = z.GetComponent<AudioSource>();
            Assert.True(z.GetComponent<AcousticFilter>().Hrtf);
            float[] clip = new float[4800];
            src.clip.GetData(clip, src.timeSamples);
            float[] d = Host.Render(src, 4800, 1);
            // Plain path: only the ground dip's gentle filter, no ear delay or head filter.
            double xy = 0, xx = 0, yy = 0;
            for (int i = 0; i < d.Length; i++) { xy += clip[i] * d[i]; xx += clip[i] * clip[i]; yy += d[i] * d[i]; }
            Assert.True(xy / Math.Sqrt(xx * yy) > 0.9, (xy / Math.Sqrt(xx * yy)).ToString());
        }

        static void Wind(Vector3 toward, float intensity)
        {
            if (EnvMan.instance == null) new GameObject("_EnvMan").AddComponent<EnvMan>();
            typeof(EnvMan).GetField("m_wind", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(EnvMan.instance, new Vector4(toward.x, toward.y, toward.z, intensity));
        }

        // The wind's share of each sound's distance gain after a second of frames.
        static float[] Carry(ZSFX[] z, Vector3 toward, float intensity)
        {
            Wind(toward, intensity);
            Run(60, z);
            return Array.ConvertAll(z, s => { var f = s.GetComponent<AcousticFilter>(); return f.DistanceGain / f.PastRange(f.LastDist); });
        }

        [Fact]
        public void WindCarriesASoundDownwindAndWeakensItUpwindMoreWithDistance()
        {
            ZSFX[] z = Open(new Vector3(0f, 1.6f, 10f), new Vector3(0f, 1.6f, 60f));
            float[] calm = Carry(z, Vector3.forward, 0f), down = Carry(z, -Vector3.forward, 1f), up = Carry(z, Vector3.forward, 1f);
            Assert.Equal(new[] { 1f, 1f }, calm);
            string all = string.Join(" ", down) + " / " + string.Join(" ", up);
            Assert.True(down[0] > 1f && down[1] > down[0], all);
            Assert.True(up[0] < 1f && up[1] < up[0], all);
        }

        // With no air, no ground dip (Realistic distance off) and the lowpass open, the wind's
        // lift above unity is still heard, not passed through at unity.
        [Fact]
        public void TheWindsLiftIsHeardWithAirAndRealisticDistanceOff()
        {
            Plugin.Hrtf.Value = false; Plugin.Air.Value = false; Plugin.RealDistance.Value = false;
            ZSFX[] z = Open(new Vector3(0f, 1.6f, 10f));
            float lift = Carry(z, -Vector3.forward, 1f)[0];
            AudioSource src = z[0].GetComponent<AudioSource>();
            float[] clip = new float[4800];
            src.clip.GetData(clip, src.timeSamples);
            float[] d = Host.Render(src, 4800, 1);
            double a = 0, b = 0;
            for (int i = 0; i < d.Length; i++) { a += clip[i] * clip[i]; b += d[i] * d[i]; }
            Assert.True(lift > 1.02f, lift.ToString());
            Assert.Equal(lift, (float)Math.Sqrt(b / a), 2);
        }

        [Theory]
        [InlineData("off")]
        [InlineData("sheltered")]
        public void NoWindChangeWhenWindIsOffOrTheListenerIsSheltered(string how)
        {
            if (how == "off") Plugin.Wind.Value = false;
            else Hut(Vector3.zero, door: false);
            ZSFX[] z = Open(new Vector3(0f, 1.6f, 40f));
            Carry(z, -Vector3.forward, 1f);
            // Sheltered, the measured exposure glides toward 0 and takes the wind's share with it
            // (1.2 times in the open here); at 0 it is exactly none.
            Assert.Equal(1f, Carry(z, -Vector3.forward, 1f)[0], how == "off" ? 6 : 3);
            Assert.Equal(0f, Directions.WindCarryDb(12f, 40f, 0f, 0.5f, 1.5f, true));
        }
    }
}
