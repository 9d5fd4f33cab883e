// Issue 7, run from the plug-in's start: realistic distance, air, travel time, Doppler, under water,
// random loop starts, world loops kept audible and clicks repaired. Sounds are played through the game's
// ZSFX, the game's frames run, and the output is read from the source, its filter and its render.
using System;
using System.Collections;
using System.Threading;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ElmeLix.Tests
{
    public class DistanceTests : Case
    {
        static readonly Vector3 Ear = new Vector3(0f, 1.6f, 0f);
        static Vector3 Ahead(float d) => Ear + new Vector3(0f, 0f, d);
        static AudioSource Src(Component c) => c.GetComponent<AudioSource>();
        static AcousticFilter Filter(Component c) => c.GetComponent<AcousticFilter>();
        static Transform Camera => AudioMan.instance.GetActiveAudioListener().transform.parent;

        // The player at the origin (ears at 1.6 m), and a few frames so the plug-in knows the listener.
        static void Stage(bool ground = true)
        {
            if (ground) Scene.Ground();
            Scene.Player(Vector3.zero);
            Scene.Run(3);
        }

        // Seconds from ZSFX.Play to the first sample heard: frames until the plug-in releases the
        // sound, then the silence the render gives before it starts.
        static float StartsAfter(ZSFX z)
        {
            float t0 = Time.time;
            z.Play();
            for (int i = 0; i < 10 && !Src(z).isPlaying; i++) Host.Frame();
            float[] data = Host.Render(Src(z), 48000);
            return Time.time - t0 + Array.FindIndex(data, x => Math.Abs(x) > 1e-4f) / 2 / 48000f;
        }

        // The engine's documented roll-off at d: Logarithmic min/d, Linear down to 0 at the maximum.
        static float Rolloff(AudioSource s, float d) => s.rolloffMode == AudioRolloffMode.Logarithmic
            ? Mathf.Min(1f, s.minDistance / d) : Mathf.Clamp01((s.maxDistance - d) / (s.maxDistance - s.minDistance));

        // The share of a render's energy in its sample-to-sample change: how much high end it keeps.
        static float Highs(ZSFX z)
        {
            float[] d = Host.Render(Src(z), 4800);
            double hi = 0, all = 0;
            for (int i = 2; i < d.Length; i++) { hi += (d[i] - d[i - 2]) * (d[i] - d[i - 2]); all += d[i] * d[i]; }
            return (float)(hi / all);
        }

        // A source moved toward (+) or away from (-) the ear at `speed` m/s for a second of frames.
        static void Move(Component z, float speed)
        {
            for (int i = 0; i < 60; i++) { z.transform.position -= new Vector3(0f, 0f, speed / 60f); Host.Frame(); }
        }

        // A clip of a quiet tone with a step of 0.3 halfway through: a click in its data.
        static AudioClip Clicky()
        {
            var d = new float[48000];
            for (int i = 0; i < d.Length; i++) d[i] = 0.2f * Mathf.Sin(2f * Mathf.PI * 220f * i / 48000f) + (i >= 24000 ? 0.3f : 0f);
            AudioClip clip = AudioClip.Create("clicky", d.Length, 1, 48000, false);
            clip.SetData(d, 0);
            return clip;
        }

        static float Step(AudioClip clip)
        {
            var d = new float[2];
            clip.GetData(d, 23999);
            return d[1] - d[0];
        }

        // --- 1. Realistic distance -------------------------------------------------------------

        [Fact]
        public void RealisticDistanceKeepsAHearthAudibleAt10mAndOffGivesTheGamesCurveBack()
        {
            Stage();
            var hearth = new GameObject("hearth").AddComponent<Fireplace>();
            ZSFX fire = Scene.Sound("fire", Ahead(10f), loop: true, play: false);
            fire.transform.SetParent(hearth.transform, true);
            AudioSource s = Src(fire);
            s.maxDistance = 8f;                                     // the game's curve: silent past 8 m
            Assert.Equal(0f, Rolloff(s, 10f));
            fire.Play();
            Scene.Run(60, fire);                                   // a recheck (0.5 s) marks it a fire, then a direction step (0.25 s)
            // 6 dB less per doubling from the game's full-volume distance (1 m): -20 dB at 10 m.
            Assert.Equal((AudioRolloffMode.Logarithmic, 1f), (s.rolloffMode, s.minDistance));
            Assert.Equal(0.5f, Rolloff(s, 20f) / Rolloff(s, 10f), 3);
            Assert.InRange(Rolloff(s, 10f) * Filter(fire).DistanceGain, 0.09f, 0.11f);
            Plugin.RealDistance.Value = false;
            Scene.Run(40, fire);
            Assert.Equal((AudioRolloffMode.Linear, 1f, 8f, 1f), (s.rolloffMode, s.minDistance, s.maxDistance, Filter(fire).DistanceGain));
        }

        // --- 2. Air ------------------------------------------------------------------------------

        [Fact]
        public void AirTakesMoreHighsTheFurtherASoundTravelsAndOffTakesNone()
        {
            Stage();
            ZSFX near = Scene.Sound("near", Ahead(20f), loop: true), far = Scene.Sound("far", Ahead(300f), loop: true);
            Scene.Run(20, near, far);
            Assert.True(Filter(far).AirCutoff < Filter(near).AirCutoff);
            // The air's filters are made on a worker: frames (with time passing) until they are in.
            for (int i = 0; i < 200 && Highs(far) > 0.8f * Highs(near); i++) { Thread.Sleep(5); Scene.Run(1, near, far); }
            float aired = Highs(far);
            Assert.True(aired < 0.8f * Highs(near));
            Plugin.Air.Value = false;
            Scene.Run(20, far);
            Assert.Equal(22000f, Filter(far).AirCutoff);
            Assert.True(Highs(far) > 1.5f * aired);
        }

        [Fact]
        public void AirFollowsTheWeatherFreezingColdAndMild()
        {
            Stage();
            EnvMan env = new GameObject("_EnvMan").AddComponent<EnvMan>();
            ZSFX far = Scene.Sound("far", Ahead(200f), loop: true);
            var cutoff = new float[3];
            foreach (int w in new[] { 0, 2, 1 })
            {
                AccessTools.Field(typeof(EnvMan), "m_currentEnv").SetValue(env, new EnvSetup { m_isFreezing = w == 2, m_isCold = w == 1 });
                Camera.position += new Vector3(0.2f, 0f, 0f);       // a step: the room is measured again
                Scene.Run(30);
                Assert.Equal(w, AcousticFilter.AirWeather);
                cutoff[w] = Filter(far).AirCutoff;
            }
            Assert.Equal(3, new System.Collections.Generic.HashSet<float>(cutoff).Count);
        }

        // --- 3. Travel time ----------------------------------------------------------------------

        [Fact]
        public void TravelTimeStartsASound70mAwayAFifthOfASecondLate()
        {
            Stage();
            Assert.Equal(0.2f, StartsAfter(Scene.Sound("far", Ahead(70f), play: false)), 3);
        }

        [Fact]
        public void TravelTimeIsCappedAtHalfASecondNearSoundsCuesOffAndLoopsStartAtOnce()
        {
            Stage();
            Plugin.Occlusion.Value = false;                         // no ray wait: the start is Travel's alone
            Assert.Equal(0.5f, StartsAfter(Scene.Sound("350 m", Ahead(350f), play: false)), 3);
            Assert.Equal(0.5f, StartsAfter(Scene.Sound("700 m", Ahead(700f), play: false)), 3);
            Assert.Equal(0f, StartsAfter(Scene.Sound("0.3 m", Ahead(0.3f), play: false)));
            Assert.InRange(StartsAfter(Scene.Sound("0.5 m", Ahead(0.5f), play: false)), 0.001f, 0.002f);
            Assert.Equal(0f, StartsAfter(Scene.Sound("loop", Ahead(70f), loop: true, play: false)));
            ZSFX cue = Scene.Sound("cue", Ahead(70f), play: false);
            AcousticFilter.For(Src(cue)).Cue = true;                // as the game's own cue sounds are marked
            Assert.Equal(0f, StartsAfter(cue));
            Plugin.TravelTime.Value = false;
            Assert.Equal(0f, StartsAfter(Scene.Sound("off", Ahead(70f), play: false)));
        }

        // --- 4. Doppler --------------------------------------------------------------------------

        [Fact]
        public void DopplerRaisesASoundComingTowardAndLowersOneGoingAway()
        {
            Stage();
            ZSFX z = Scene.Sound("cart", Ahead(40f), loop: true);
            Scene.Run(10);
            Move(z, 20f);
            Assert.Equal(350f / 330f, Src(z).pitch, 0.001f);
            Move(z, -20f);
            Assert.Equal(350f / 370f, Src(z).pitch, 0.001f);
        }

        [Fact]
        public void DopplerOffOrWithoutRealisticDistanceLeavesTheGamesPitch()
        {
            Stage();
            ZSFX z = Scene.Sound("cart", Ahead(60f), loop: true);
            Scene.Run(10);
            Plugin.DopplerOn.Value = false;
            Move(z, 20f);
            Assert.Equal(1f, Src(z).pitch);
            Plugin.DopplerOn.Value = true;
            Plugin.RealDistance.Value = false;
            Move(z, 20f);
            Assert.Equal(1f, Src(z).pitch);
        }

        [Fact]
        public void DopplerMovesASourceThatIsNoZsfxAndOffGivesItsOwnPitchBack()
        {
            Stage();
            var place = new GameObject("location");
            var go = new GameObject("machine");
            go.transform.SetParent(place.transform, false);
            go.transform.position = Ahead(40f);
            AudioSource s = go.AddComponent<AudioSource>();
            s.clip = Scene.Noise("machine", true);
            s.loop = true; s.spatialBlend = 1f; s.pitch = 0.9f;
            s.Play();
            place.AddComponent<Location>();                         // the game's location: its sources get a filter
            Scene.Run(40);
            Move(go.transform, 20f);
            Assert.Equal(0.9f * 350f / 330f, s.pitch, 0.001f);
            Plugin.DopplerOn.Value = false;
            Scene.Run(20);
            Assert.Equal(0.9f, s.pitch, 4);
        }

        // --- 5. Under water ----------------------------------------------------------------------

        [Fact]
        public void UnderWaterHeadUnderDullsEverythingAndASoundUnderWaterIsDulledFromAbove()
        {
            Stage(ground: false);
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>().m_waterLevel = 0f;
            ZSFX air = Scene.Sound("air", Ahead(5f), loop: true), under = Scene.Sound("under", new Vector3(0f, -3f, 5f), loop: true);
            Scene.Run(30, air, under);
            float dry = Scene.Rms(Src(air))[0];
            Assert.InRange(Scene.Rms(Src(under))[0] / dry, 0.025f, 0.045f);    // about -29.5 dB across the surface
            Camera.position = new Vector3(0f, -1f, 0f);                         // the head goes under
            Scene.Run(60, air);
            Assert.InRange(Scene.Rms(Src(air))[0] / dry, 0.025f, 0.045f);
            Camera.position = Ear;
            Scene.Run(60, air);
            Assert.InRange(Scene.Rms(Src(air))[0] / dry, 0.9f, 1.1f);
        }

        [Fact]
        public void UnderWaterSwitchedOffAndOnReachesASoundAlreadyPlayingWhileTheListenerStandsStill()
        {
            Stage(ground: false);
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>().m_waterLevel = 0f;
            ZSFX under = Scene.Sound("under", new Vector3(0f, -4f, 5f), loop: true);
            Scene.Run(30, under);
            Assert.InRange(Filter(under).TargetGain, 0.025f, 0.045f);
            Plugin.UnderwaterOn.Value = false; Scene.Run(60, under);
            Assert.Equal(1f, Filter(under).TargetGain, 3);
            Plugin.UnderwaterOn.Value = true; Scene.Run(60, under);
            Assert.InRange(Filter(under).TargetGain, 0.025f, 0.045f);
        }

        // --- 6. Random loop start ----------------------------------------------------------------

        [Fact]
        public void RandomLoopStartPutsCopiesOfAWorldLoopApartAndOffStartsThemTogether()
        {
            Stage();
            AudioClip clip = Scene.Noise("fire", true);
            ZSFX a = Scene.Sound("a", Ahead(3f), clip, loop: true), b = Scene.Sound("b", Ahead(4f), clip, loop: true);
            Scene.Run(5);
            Assert.NotEqual(Src(a).timeSamples, Src(b).timeSamples);
            Plugin.RandomLoopPhase.Value = false;
            ZSFX c = Scene.Sound("c", Ahead(3f), clip, loop: true), d = Scene.Sound("d", Ahead(4f), clip, loop: true);
            Scene.Run(5);
            Assert.Equal((0, 0), (Src(c).timeSamples, Src(d).timeSamples));
        }

        [Fact]
        public void RandomLoopStartLeavesUnplacedAndShortLoopsAtTheirStart()
        {
            Stage();
            ZSFX flat = Scene.Sound("music", Ahead(3f), loop: true, play: false);
            Src(flat).spatialBlend = 0f;
            flat.Play();
            AudioClip shortClip = AudioClip.Create("short", 24000, 1, 48000, false);
            ZSFX brief = Scene.Sound("short", Ahead(3f), shortClip, loop: true);
            Scene.Run(5);
            Assert.Equal((0, 0), (Src(flat).timeSamples, Src(brief).timeSamples));
        }

        // --- 7. World loops kept audible ---------------------------------------------------------

        [Fact]
        public void WorldLoopsBeyondTheGamesLoopLimitStayAudibleOthersAreStillCulled()
        {
            Stage();
            AudioMan.instance.m_maxLoopingSfx = 1;
            ZSFX near = Scene.Sound("near", Ahead(3f), loop: true), far = Scene.Sound("far", Ahead(6f), loop: true);
            ZSFX flat = Scene.Sound("flat", Ahead(9f), loop: true, play: false);
            Src(flat).spatialBlend = 0f;
            flat.Play();
            for (int i = 0; i < 32; i++)
            {
                Scene.Run(1, near, far);
                Assert.False(Src(far).mute);
                Assert.True(Src(flat).mute);
            }
            Assert.True(Scene.Rms(Src(far))[0] > 0.01f);
        }

        // --- 8. Clicks repaired ------------------------------------------------------------------

        [Fact]
        public void AClickInAClipIsRepairedBeforeItPlays()
        {
            Stage();
            AudioClip clip = Clicky();
            ZSFX z = Scene.Sound("clicky", Ahead(5f), clip);
            Scene.Run(70, z);                                       // the first start, heard to its end
            Assert.False(Src(z).isPlaying);
            // That start had the clip searched on a worker; the repair is written at the next start.
            var ready = (ICollection)AccessTools.Field(typeof(Declick), "Ready").GetValue(null);
            for (int i = 0; i < 500 && ready.Count == 0; i++) Thread.Sleep(10);
            Assert.True(Step(clip) > 0.29f);
            z.Play();
            for (int i = 0; i < 10 && !Src(z).isPlaying; i++) Host.Frame();
            Assert.True(Src(z).isPlaying);
            Assert.InRange(Step(clip), -0.05f, 0.05f);
        }
    }
}
