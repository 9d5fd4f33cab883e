using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElmeLix
{
    /// <summary>
    /// Hearing outside from inside. Whatever the game plays there - the ambient loop, the wind
    /// loop, the random ambient one-shots - is heard muffled from within the room, while the
    /// game itself plays it in a single voice.
    ///
    /// Two things are done about it, together. The whole of what should go through the walls
    /// gets a low-pass and a smooth gain here. And the openings - a doorway, a window, anything
    /// that breaks the walls and the roof - get a source of their own, a copy of the game's
    /// sound placed just outside them.
    /// </summary>
    internal static class Ambience
    {
        /// <summary>The game's ambient loop - routed down so it doesn't play at full level
        /// indoors, and copied to the openings nearest you.</summary>
        private static readonly AccessTools.FieldRef<AudioMan, AudioSource> AmbientLoop = AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_ambientLoopSource");
        /// <summary>The game's wind loop.</summary>
        private static readonly AccessTools.FieldRef<AudioMan, AudioSource> WindLoop = AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_windLoopSource");
        /// <summary>Our copy's own body, and our reading of what the original said.</summary>
        private sealed class Copy
        {
            internal AudioSource Src;
            internal AudioSource Game;
            internal AcousticFilter F;
            /// <summary>The level we're presently at, chasing the target so that walking the
            /// mix between openings glides.</summary>
            internal float Level;
            /// <summary>What we want. Zero means the copy fades out and stops.</summary>
            internal float Target;
            /// <summary>
            /// 0..1: fed to the filter's width, or to spread as width × 180 degrees.
            /// </summary>
            internal float Width;
        }
        private static float s_gain = 1f;
        private static float s_cutoff = 22000f;
        /// <summary>
        /// Slots is twice Openings so two new copies can start while the two they replace are still
        /// fading.
        /// </summary>
        private const int Openings = 2;
        private const int Slots = 4;
        /// <summary>How far beyond the opening its copy is placed.</summary>
        private const float OutsideBy = 1f;
        /// <summary>How long an opening no longer among the nearest keeps its copy.</summary>
        private const float OpeningGrace = 0.6f;
        private const float FieldTau = 0.38f;
        private const float RoofAttackTau = 0.42f;
        private const float RoofReleaseTau = 1.25f;
        private const float ExposureTau = 0.2885f;

        private static readonly List<AcousticFilter> RandomAmbients = new List<AcousticFilter>(12);
        /// <summary>
        /// Indexed by slot, then 0 for the ambient copy and 1 for the wind copy.
        /// </summary>
        private static readonly Copy[,] Copies = new Copy[Slots, 2];
        private static readonly Vector3[] At = new Vector3[Slots];
        private static readonly Vector3[] Dir = new Vector3[Slots];
        private static readonly bool[] Placed = new bool[Slots];
        private static readonly bool[] Used = new bool[Slots];
        private static readonly float[] LastSeen = new float[Slots];
        private static readonly int[] LastWorldGen = new int[Slots];

        private static float s_inside;
        private static float s_insideAt = -1f;
        private static float s_insideTarget;
        private static GameObject s_root;
        private static AudioClip s_identifiedWindClip;
        private static bool s_identifiedIsWind;
        private static float s_windLean;
        private static bool s_windLeanOn;
        private static float s_windModulation = 1f;
        private static Vector3 s_windWay;
        private static Vector3 s_exposureWindFrom;
        private static float s_exposure = 1f;
        private static float s_exposureTarget = 1f;
        private static float s_bestOpening;
        private static float s_openingMixTarget;
        private static float s_openingMix;
        private static AudioClip s_routedAmbientClip;
        private static AudioClip s_lastRainClip;
        /// <summary>
        /// -1 means nothing written yet, which forces the first write.
        /// </summary>
        private static float s_bedGain = -1f;
        private static float s_bedCut = -1f;
        private static float s_windGain = -1f;
        private static float s_windCut = -1f;
        private static float s_fieldGain = 1f;
        private static float s_fieldCutoff = 22000f;
        private static bool s_fieldPrimed;
        private static float s_roofPresence;

        /// <summary>Keeps the source's own stereo pan the first time we change it.</summary>
        private static void RememberPan(AudioSource src)
        {
            if (src == null) return;
            AcousticFilter f = AcousticFilter.For(src);
            if (!f.SavedAmbientPan)
            {
                f.SavedAmbientPan = true;
                f.OriginalAmbientPan = src.panStereo;
            }
        }

        /// <summary>Gives every source we panned its own stereo pan back.</summary>
        internal static void RestorePlaced()
        {
            foreach (AcousticFilter f in AcousticFilter.Live)
            {
                if (f == null) continue;
                if (f.Source != null && f.SavedAmbientPan) f.Source.panStereo = f.OriginalAmbientPan;
                f.SavedAmbientPan = false;
            }
        }

        internal static bool IsAmbient(AudioSource src)
        {
            return AudioMan.instance != null && src.outputAudioMixerGroup != null
                && src.outputAudioMixerGroup == AudioMan.instance.m_ambientMixer;
        }

        /// <summary>Whether the clip is one of the game's wind textures, remembered for the last clip asked about.</summary>
        internal static bool IsWindTexture(AudioClip clip)
        {
            // A single-clip cache, compared by reference. A null clip is remembered as not wind.
            if (!object.ReferenceEquals(clip, s_identifiedWindClip))
            {
                s_identifiedWindClip = clip;
                s_identifiedIsWind = clip != null && clip.name != null
                    && clip.name.IndexOf("Wind_", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return s_identifiedIsWind;
        }

        // -------------------------------- wind heard outside

        /// <summary>
        /// Per frame: fades the copies, glides the wall muffle, and leans the wind loop towards
        /// where the wind comes from, with a slow gusting level on top.
        /// </summary>
        internal static void Pan(AudioMan man, Transform listener, float dt)
        {
            Fade(dt);
            Glide(man, dt);

            Vector3 windFrom = Vector3.zero;
            float strength = 0f;
            if (EnvMan.instance != null)
            {
                windFrom = WindFrom();
                if (windFrom.sqrMagnitude > 0f)
                {
                    // The exposure is re-surveyed only when the wind has turned about 7 degrees or
                    // more since the last survey, since the dot of two unit vectors is below 0.992
                    // then. A zero last direction gives a dot of 0, so the first call always
                    // surveys.
                    if (Plugin.Occlusion.Value && Room.WindSurveyReady && Vector3.Dot(windFrom, s_exposureWindFrom) < 0.992f)
                    {
                        s_exposureTarget = Room.Exposure(windFrom, out Vector3 way);
                        s_windWay = way.sqrMagnitude > 0f ? way : windFrom;
                        s_exposureWindFrom = windFrom;
                    }
                    if (Plugin.Occlusion.Value && s_windWay.sqrMagnitude > 0f) windFrom = s_windWay;
                    strength = Mathf.Clamp01(EnvMan.instance.GetWindIntensity()) * (1f - s_inside);
                }
            }
            // The lean's target is strength times 0.6, so it never exceeds 0.6. It moves at one
            // unit per second, and fades to nothing as the listener goes inside.
            s_windLean = Mathf.MoveTowards(s_windLean, strength * 0.6f, dt);

            AudioSource wind = WindLoop(man);
            if (wind == null) return;
            bool hrtf = Plugin.Hrtf.Value;
            bool leaning = s_windLean > 0.001f;
            // Runs one more time after leaning stops, with amount 0, so the head model set by Lean
            // is switched off again.
            if (hrtf && (leaning || s_windLeanOn))
            {
                Lean(wind, windFrom.sqrMagnitude > 0f ? listener.InverseTransformDirection(windFrom) : Vector3.forward,
                    leaning ? s_windLean : 0f);
            }
            // Remembered only while the head model is in use, so a switch to plain panning doesn't
            // call Lean again.
            s_windLeanOn = hrtf && leaning;

            // Without the head model, a plain stereo pan towards the wind.
            float pan = hrtf || !leaning ? 0f : Mathf.Clamp(Vector3.Dot(listener.right, windFrom), -1f, 1f) * s_windLean;
            // Written only on change, with the game's pan remembered first so RestorePlaced can
            // give it back.
            if (wind.panStereo != pan)
            {
                RememberPan(wind);
                wind.panStereo = pan;
            }

            // Gusts: two slow noises, up to a few dB either way, scaled by the wind's intensity.
            float db = 0f;
            if (EnvMan.instance != null && wind.volume > 0f)
            {
                float intensity = Mathf.Clamp01(EnvMan.instance.GetWindIntensity());
                float t = Time.time;
                // The weighted noises sit around 0..1, so minus 0.5 and times 8 gives about ±4 dB
                // at full intensity. Example: both noises at 0.75 gives 0.25 × 8 = +2 dB.
                db = (Mathf.PerlinNoise(t * 0.23f, 3.7f) * 0.65f + Mathf.PerlinNoise(t * 0.71f, 9.1f) * 0.35f - 0.5f) * 2f * 4f * intensity;
            }
            if (leaning)
            {
                // Louder with the wind across the ears, quieter with your back to it.
                Vector3 forward = listener.forward;
                forward.y = 0f;
                float facing = forward.sqrMagnitude > 0.0001f ? Vector3.Dot(forward.normalized, windFrom) : 0f;
                float side = Mathf.Abs(Vector3.Dot(listener.right, windFrom));
                // Lean divided by 0.6 runs 0..1. At full lean, wind squarely from the
                // side adds 2 dB, and wind from straight behind takes 3 dB off.
                db += (2f * side - 3f * Mathf.Max(0f, -facing)) * (s_windLean / 0.6f);
            }
            // dB to linear: +4 dB is about 1.58, -4 dB about 0.63, and 0 dB is exactly 1.
            s_windModulation = Mathf.Pow(10f, db / 20f);

            AcousticFilter f = wind.GetComponent<AcousticFilter>();
            // The component is added only once gusting moves the level more than 0.0001 from
            // unity.
            if (f == null && Mathf.Abs(s_windModulation - 1f) > 0.0001f)
            {
                f = wind.gameObject.AddComponent<AcousticFilter>();
            }
            if (f != null)
            {
                f.Kind = AcousticFilter.Kinds.Ambient;
                f.SourceLevel = s_windModulation;
                if (!f.enabled) f.enabled = true;
                f.Active = f.NeedsWork;
            }
            WindTexture(man, listener, windFrom, strength);
        }

        /// <summary>
        /// When the ambient loop is itself a wind texture, it gets the wind's gusting, its
        /// exposure, and its direction; otherwise whatever we set on it is taken back.
        /// </summary>
        private static void WindTexture(AudioMan man, Transform listener, Vector3 windFrom, float strength)
        {
            AudioSource src = AmbientLoop(man);
            if (src == null) return;
            bool isWind = Plugin.Wind.Value && IsWindTexture(src.clip);
            AcousticFilter f = src.GetComponent<AcousticFilter>();
            if (!isWind)
            {
                if (f != null && f.Kind == AcousticFilter.Kinds.Ambient)
                {
                    f.SourceLevel = 1f;
                    f.Hrtf = false;
                    f.Active = f.NeedsWork;
                    if (f.SavedAmbientPan)
                    {
                        src.panStereo = f.OriginalAmbientPan;
                        f.SavedAmbientPan = false;
                    }
                }
                return;
            }
            if (f == null) f = src.gameObject.AddComponent<AcousticFilter>();
            f.Kind = AcousticFilter.Kinds.Ambient;
            float occlusion = Mathf.Min(1f, AcousticMath.OcclusionStrength);
            // Without occlusion this stays 1. At full occlusion it runs 0.25 to 1 with exposure:
            // half exposed gives 0.625.
            float open = Mathf.Lerp(1f, Mathf.Lerp(0.25f, 1f, s_exposure), occlusion);
            f.SourceLevel = s_windModulation * open;
            float amount = Mathf.Clamp01(strength);
            bool hasDir = windFrom.sqrMagnitude > 0.0001f;
            bool hrtf = Plugin.Hrtf.Value && hasDir && amount > 0.015f;
            if (hrtf)
            {
                f.TakePanning(src.spread);
                // Full width with no wind, narrowing to half at full wind.
                f.Width = Mathf.Lerp(1f, 0.5f, amount);
                f.SetDirection(listener.InverseTransformDirection(windFrom));
            }
            f.Hrtf = hrtf;
            // Example: wind straight from the right at full amount pans to 0.5, never further.
            float pan = !Plugin.Hrtf.Value && hasDir
                ? Mathf.Clamp(Vector3.Dot(listener.right, windFrom), -1f, 1f) * amount * 0.5f
                : 0f;
            if (src.panStereo != pan)
            {
                RememberPan(src);
                src.panStereo = pan;
            }
            if (!f.enabled) f.enabled = true;
            f.Active = f.NeedsWork;
        }

        /// <summary>Narrows the source towards a direction in the listener's space, by the amount given.</summary>
        private static void Lean(AudioSource src, Vector3 local, float amount)
        {
            AcousticFilter f = src.GetComponent<AcousticFilter>();
            if (f == null)
            {
                // Nothing to lean and no component yet, so none is added.
                if (amount <= 0.01f) return;
                f = src.gameObject.AddComponent<AcousticFilter>();
            }
            f.Kind = AcousticFilter.Kinds.Ambient;
            f.Width = 1f - amount;
            f.SetDirection(local);
            f.Hrtf = amount > 0.01f;
            Need(f);
        }

        // -------------------------------- outside heard inside the room

        /// <summary>
        /// Re-measures how enclosed the listener is and places the copies at the openings that
        /// carry the most sound to them.
        /// </summary>
        internal static void Update(AudioMan man, float closed)
        {
            AcousticFilter.AirWeather = EnvMan.IsFreezing() ? 2 : EnvMan.IsCold() ? 1 : 0;
            float insideTarget = AcousticMath.OcclusionStrength > 0f ? Mathf.Clamp01(closed) : 0f;
            // The first measure after a reset snaps to the target, so loading indoors doesn't
            // glide in from outdoors.
            if (s_insideAt < 0f) s_inside = insideTarget;
            s_insideAt = Time.time;
            s_insideTarget = insideTarget;

            AudioSource loop = AmbientLoop(man);
            AudioSource wind = WindLoop(man);
            // Only an audible clip counts as routed. Glide compares against it to re-measure at
            // once when the clip changes.
            s_routedAmbientClip = loop != null && loop.isPlaying && loop.volume > 0.0001f ? loop.clip : null;
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            if (env != null && env.m_isWet && env.m_ambientLoop != null) s_lastRainClip = env.m_ambientLoop;
            // Rain is judged by the loop still playing the last wet clip, so it stays rainy while
            // that clip is heard, even after the environment turns dry.
            bool rainy = s_lastRainClip != null && loop != null && loop.clip == s_lastRainClip;

            Vector3 windFrom = WindFrom();
            float exposure = 1f;
            if (windFrom.sqrMagnitude > 0f)
            {
                exposure = Room.Exposure(windFrom, out Vector3 way);
                // Each measure goes halfway towards the new way, so the wind's direction doesn't
                // jump.
                s_windWay = way.sqrMagnitude > 0f
                    ? Vector3.Slerp(s_windWay.sqrMagnitude > 0f ? s_windWay : way, way, 0.5f)
                    : windFrom;
            }
            s_exposureWindFrom = windFrom;
            s_exposureTarget = exposure;
            // -1 can never match a computed gain or cutoff, so the next Glide writes the bed and
            // the wind again.
            s_bedGain = s_windGain = -1f;

            // Runs backwards so RemoveAt doesn't skip the next entry.
            for (int q = RandomAmbients.Count - 1; q >= 0; q--)
            {
                AcousticFilter ambient = RandomAmbients[q];
                if (ambient == null || ambient.Source == null)
                {
                    RandomAmbients.RemoveAt(q);
                }
                else
                {
                    ambient.Set(s_gain, s_cutoff, false);
                    Need(ambient);
                }
            }

            // No copies unless heading inside, and never more than there are openings.
            int want = s_insideTarget > 0.001f ? Mathf.Min(Openings, Portals.List.Count) : 0;
            Vector3 listener = Hearing.At;
            int use = -1;
            int use2 = -1;
            float best = -1f;
            float best2 = -1f;
            for (int i = 0; i < Portals.List.Count; i++)
            {
                Portals.Portal portal = Portals.List[i];
                float dist = (portal.Point - listener).magnitude;
                float gain = WeatherAcoustics.OpeningGain(portal.Share, portal.Radius, dist);
                // A single pass keeps the two best. Both start at -1, so any gain of zero or more
                // is taken. Example: gains 0.3, 0.8, 0.5 give use = 1 and use2 = 2.
                if (gain > best)
                {
                    use2 = use;
                    best2 = best;
                    use = i;
                    best = gain;
                }
                else if (gain > best2)
                {
                    use2 = i;
                    best2 = gain;
                }
            }
            s_bestOpening = Mathf.Max(0f, best);

            float mix = 0f;
            for (int i = 0; i < Slots; i++) Used[i] = false;
            // The two loudest openings, each given its own voice. A slot already placed near
            // the same opening and facing the same way is reused, so a copy glides rather
            // than jumping.
            for (int k = 0; k < want; k++)
            {
                int choice = k == 0 ? use : use2;
                // No opening was ranked at this place, so there is nothing to copy.
                if (choice < 0) continue;
                Portals.Portal picked = Portals.List[choice];
                Vector3 at = picked.Point + picked.Dir * OutsideBy;

                int slot = -1;
                float bestScore = float.MaxValue;
                for (int s = 0; s < Slots; s++)
                {
                    if (Used[s] || !Placed[s]) continue;
                    float alignment = Vector3.Dot(Dir[s], picked.Dir);
                    // Reuse only a slot facing within about 49 degrees of the opening (acos 0.65)
                    // and within 6 m (36 is 6 squared).
                    if (alignment < 0.65f) continue;
                    float d2 = (At[s] - at).sqrMagnitude;
                    if (d2 > 36f) continue;
                    // The misalignment penalty is at most (1 - 0.65) × 4 = 1.4, about the cost of
                    // 1.2 m of distance.
                    float score = d2 + (1f - alignment) * 4f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        slot = s;
                    }
                }
                if (slot < 0)
                {
                    for (int s = 0; s < Slots; s++)
                    {
                        // A fresh slot must not be taken this pass or still fading out. Clearing
                        // Placed makes the copy jump straight to the new point instead of gliding
                        // from the old one.
                        if (Used[s] || Sounding(s)) continue;
                        slot = s;
                        Placed[s] = false;
                        break;
                    }
                }
                // All four slots are taken or still sounding, so this opening gets no copy until
                // the next measure.
                if (slot < 0) continue;

                Used[slot] = true;
                LastSeen[slot] = Time.time;
                LastWorldGen[slot] = Occlusion.WorldGen;
                // A reused slot moves halfway to the new point each measure, which glides the copy
                // between nearby openings.
                At[slot] = Placed[slot] ? Vector3.Lerp(At[slot], at, 0.5f) : at;
                Dir[slot] = picked.Dir;
                Placed[slot] = true;

                float openingGain = WeatherAcoustics.OpeningGain(picked.Share, picked.Radius, (At[slot] - listener).magnitude);
                float opWidth = Area.WidthAt(picked.Radius, (At[slot] - listener).magnitude);
                // Rain isn't copied: it has its own field and roof path.
                Play(slot, 0, loop, rainy ? 0f : openingGain * s_inside, opWidth, listener);
                Play(slot, 1, wind, openingGain * s_inside, opWidth, listener);
                Copy c = Copies[slot, 0];
                // Levels add as power: copies at 0.6 and 0.8 give 0.36 + 0.64 = 1, so the opening
                // mix becomes 1 and the bed's share at 1 - mix is fully handed over.
                if (c != null && c.Target > 0f) mix += c.Target * c.Target;
            }
            s_openingMixTarget = Mathf.Sqrt(Mathf.Clamp01(mix));

            for (int i = 0; i < Slots; i++)
            {
                if (Used[i]) continue;
                // A slot dropped from the nearest lingers a moment, as long as the listener is
                // still inside and the world hasn't changed under it.
                bool linger = Placed[i] && s_insideTarget > 0.05f && LastWorldGen[i] == Occlusion.WorldGen
                    && Time.time - LastSeen[i] < OpeningGrace;
                if (!linger)
                {
                    Play(i, 0, loop, 0f, 0f, listener);
                    Play(i, 1, wind, 0f, 0f, listener);
                    // Placed stays set while the copies fade, so the reuse search can still pick
                    // this slot up again if the opening comes back.
                    if (!Sounding(i)) Placed[i] = false;
                }
            }
        }

        /// <summary>True while a cued copy has anything left to hand over.</summary>
        private static bool Sounding(int i)
        {
            for (int w = 0; w < 2; w++)
            {
                Copy c = Copies[i, w];
                if (c != null && c.Src != null && c.Src.isPlaying && (c.Level > 0f || c.Target > 0f)) return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the routed voice's filter - gain and low-pass - creating the component only
        /// when audible work exists, and deactivating rather than destroying it when it no
        /// longer does. Unless it's a weather bed, the wall's gain and low-pass are applied on top.
        /// </summary>
        private static void Bed(AudioSource src, float gain = 1f, float cutoff = 22000f, bool weatherBed = false)
        {
            if (src == null) return;
            if (!weatherBed)
            {
                gain *= s_gain;
                cutoff = Mathf.Min(cutoff, s_cutoff);
            }
            AcousticFilter f = src.GetComponent<AcousticFilter>();
            if (f == null)
            {
                // No component is made when there is nothing audible to do.
                if (gain >= 0.999f && cutoff >= 20000f && !AcousticFilter.GlobalActive) return;
                f = src.gameObject.AddComponent<AcousticFilter>();
            }
            f.Kind = AcousticFilter.Kinds.Ambient;
            // Inside, only the wind loop keeps its head model; the opening copies carry the
            // direction of the rest.
            if (s_inside > 0f && f.Hrtf && src != null && AudioMan.instance != null
                && src != WindLoop(AudioMan.instance))
            {
                f.Hrtf = false;
            }
            f.Set(gain, cutoff, false);
            bool work = f.Hrtf || gain < 0.999f || cutoff < 20000f
                || Mathf.Abs(f.SourceLevel - 1f) > .001f || AcousticFilter.GlobalActive;
            if (!f.enabled) f.enabled = true;
            f.Active = work;
        }

        /// <summary>How exposed the listener is to the wind, 1 until the room has been surveyed.</summary>
        internal static float WindExposure
        {
            get
            {
                if (!Room.WindSurveyReady) return 1f;
                return Mathf.Clamp01(s_exposure);
            }
        }

        /// <summary>
        /// The gain and the low-pass chase their targets, so walking in or out doesn't step,
        /// and a listener walking between openings hears the job handed over rather than switched.
        /// </summary>
        private static void Glide(AudioMan man, float dt)
        {
            // Moves at one unit per second, so a full walk in or out takes one second to muffle.
            s_inside = Mathf.MoveTowards(s_inside, s_insideTarget, dt);
            s_openingMix = Mathf.MoveTowards(s_openingMix, s_openingMixTarget, 2f * dt);
            // A one-pole step with a time constant of 0.2885 s gives a half-life of about 0.2 s
            // (0.2885 × ln 2).
            s_exposure += (s_exposureTarget - s_exposure) * (1f - Mathf.Exp(-dt / ExposureTau));

            float strength = AcousticMath.OcclusionStrength;
            float inside = Mathf.Min(1f, strength) * s_inside;
            // Example: WallBed 0.25, strength 1, halfway inside gives Lerp(1, 0.25, 0.5) = 0.625.
            s_gain = Mathf.Clamp(Mathf.Lerp(1f, Mathf.Pow(Room.WallBed, strength), s_inside), 0f, 1f);
            s_cutoff = AcousticMath.LogLerp(22000f, 551.7f, inside);

            // A new ambient clip while inside is routed now rather than on the next measure.
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            AudioSource ambient = AmbientLoop(man);
            // Update records the clip it routed, so this fires once per new clip, not every frame.
            if (Room.WindSurveyReady && s_insideTarget > .001f && ambient != null && ambient.clip != null && ambient.isPlaying && ambient.volume > .0001f
                && !object.ReferenceEquals(ambient.clip, s_routedAmbientClip))
            {
                Update(man, Room.Closed);
            }
            if (env != null && env.m_isWet && env.m_ambientLoop != null) s_lastRainClip = env.m_ambientLoop;
            bool rainy = s_lastRainClip != null && ambient != null && ambient.clip == s_lastRainClip;

            float occlusion = Mathf.Min(1f, strength);
            float gainOpen = Mathf.Lerp(1f, Mathf.Lerp(0.25f, 1f, s_exposure), occlusion);
            // At full strength the wind's low-pass runs from 800 Hz when sheltered to 22000 Hz
            // when fully exposed.
            float cutOpen = AcousticMath.LogLerp(22000f, Mathf.Lerp(800f, 22000f, s_exposure), occlusion);
            bool hasField = rainy && EnvironmentalField.Ready;
            if (rainy)
            {
                if (!s_fieldPrimed)
                {
                    // First time: no previous frame to carry forward, so start from the bed
                    // already in force.
                    s_fieldGain = s_bedGain >= 0f ? s_bedGain : 1f;
                    s_fieldCutoff = s_bedCut >= 80f ? s_bedCut : 22000f;
                    s_fieldPrimed = true;
                }

                // Without a field, the rain follows the wall bed less the openings' share.
                float wetBase = s_gain * (1f - Mathf.Clamp01(s_openingMix));
                float fieldGainTarget = hasField ? EnvironmentalField.Gain : wetBase;
                float fieldCutTarget = hasField ? EnvironmentalField.Cutoff : s_cutoff;
                // One analytic one-pole decay towards the target.
                float t = 1f - Mathf.Exp(-Mathf.Max(0f, dt) / FieldTau);
                s_fieldGain = Mathf.Lerp(s_fieldGain, fieldGainTarget, t);
                s_fieldCutoff = AcousticMath.LogLerp(s_fieldCutoff, fieldCutTarget, t);
            }
            else
            {
                s_fieldPrimed = false;
            }

            // Rain on a built roof: a slow presence, quicker to come than to go.
            float roofTarget = rainy ? WeatherAcoustics.RoofRainPresence(Room.BuiltRoof, Room.Enclosure) : 0f;
            // The roof comes in with a 0.42 s constant and goes with 1.25 s.
            float roofTau = roofTarget > s_roofPresence ? RoofAttackTau : RoofReleaseTau;
            float roofStep = 1f - Mathf.Exp(-Mathf.Max(0f, dt) / roofTau);
            s_roofPresence = Mathf.Lerp(s_roofPresence, roofTarget, roofStep);

            float fieldPathGain = s_fieldGain;
            float fieldPathCut = s_fieldCutoff;
            if (rainy)
            {
                WeatherAcoustics.BlendRoof(s_fieldGain, s_fieldCutoff, s_roofPresence,
                    out fieldPathGain, out fieldPathCut);
            }

            // Applied only when they differ from the last value written.
            float pathCut = !rainy
                ? (Plugin.Wind.Value && IsWindTexture(ambient != null ? ambient.clip : null)
                    ? Mathf.Min(s_cutoff, cutOpen) : s_cutoff)
                : fieldPathCut;
            float fallbackBedGain = rainy
                ? fieldPathGain
                : (s_gain * (1f - Mathf.Clamp01(s_openingMix)));
            // The thresholds, 0.0001 in gain and 0.5 Hz in cutoff, keep the filter from being
            // rewritten every frame for changes no one can hear.
            if (Mathf.Abs(fallbackBedGain - s_bedGain) > .0001f || Mathf.Abs(pathCut - s_bedCut) > .5f)
            {
                s_bedGain = fallbackBedGain;
                s_bedCut = pathCut;
                // The bed's gain already holds the wall gain, so it's passed as a weather bed to
                // keep Bed from applying s_gain twice.
                Bed(ambient, fallbackBedGain, pathCut, true);
            }
            float windTarget = s_gain * gainOpen;
            float windCutTarget = Mathf.Min(cutOpen, s_cutoff);
            if (Mathf.Abs(windTarget - s_windGain) > .0001f || Mathf.Abs(windCutTarget - s_windCut) > .5f)
            {
                s_windGain = windTarget;
                s_windCut = windCutTarget;
                // gainOpen is passed with the wall applied inside Bed, which ends at s_gain ×
                // gainOpen, the value just cached.
                Bed(WindLoop(man), gainOpen, cutOpen, false);
            }
        }

        /// <summary>Where the wind is coming from, as the game's wind direction says - reversed,
        /// since the game gives the direction the air moves.</summary>
        private static Vector3 WindFrom()
        {
            if (EnvMan.instance == null) return Vector3.zero;
            // Only the horizontal wind.
            Vector3 v = EnvMan.instance.GetWindDir();
            v.y = 0f;
            return v.sqrMagnitude > .0001f ? -v.normalized : Vector3.zero;
        }

        /// <summary>
        /// Plays the copy of a game source at an opening slot, at the level given; a level of
        /// zero, or a silent game source, lets the copy fade out.
        /// </summary>
        private static void Play(int slot, int which, AudioSource game, float level, float width,
            Vector3 listener)
        {
            Copy c = Copies[slot, which];
            if (level <= .001f || game == null || game.clip == null || !game.isPlaying || game.volume <= .0001f)
            {
                // A zero target lets Fade bring the copy down and stop it, and Sounding then frees
                // the slot.
                if (c != null) c.Target = 0f;
                return;
            }
            if (c == null || c.Src == null)
            {
                Copies[slot, which] = c = Make(slot, which);
            }
            AudioSource s = c.Src;
            // When the game's clip changes, the copy restarts on it, in step with the game's.
            if (s.clip != game.clip || !s.isPlaying)
            {
                s.clip = game.clip;
                s.outputAudioMixerGroup = game.outputAudioMixerGroup;
                // Clamped to the clip's last sample so the copy starts in range: a 44100-sample
                // clip starts at most at 44099.
                s.timeSamples = Mathf.Min(game.timeSamples, game.clip.samples - 1);
                // Starts silent, and Fade brings it up at two units a second, half a second to
                // full level.
                s.volume = 0f;
                c.Level = 0f;
                s.Play();
            }
            s.transform.position = At[slot];
            s.pitch = game.pitch;
            c.Game = game;
            c.Target = level;
            c.Width = width;
            AcousticFilter f = c.F;
            bool needHeadModel = Plugin.Hrtf.Value;
            if (needHeadModel)
            {
                // The head model gives the direction; the source's own panning is taken off
                // so the two don't fight over it.
                f.TakePanning(0f);
                f.Width = width;
            }
            else
            {
                // Spread is in degrees: a width of 1 spreads over 180.
                s.spread = width * 180f;
            }
            f.Hrtf = needHeadModel;
            Budget.Note(f, (At[slot] - listener).magnitude);
        }

        /// <summary>Chases each copy's level to its target, and gives the wind copies the wind's
        /// current gusting.</summary>
        private static void Fade(float dt)
        {
            for (int i = 0; i < Slots; i++)
            {
                for (int which = 0; which < 2; which++)
                {
                    Copy c = Copies[i, which];
                    if (c == null || c.Src == null || !c.Src.isPlaying) continue;
                    c.Level = Mathf.MoveTowards(c.Level, c.Target, 2f * dt);
                    if (c.Level <= 0f && c.Target <= 0f)
                    {
                        // Both level and target at zero, so the copy stops and its slot can be
                        // reused.
                        c.Src.Stop();
                        continue;
                    }
                    // Follows the game's volume every frame, so the game's own fades carry over to
                    // the copies.
                    c.Src.volume = (c.Game != null ? c.Game.volume : 0f) * c.Level;
                    // Only the wind copies (which == 1) take the gusting.
                    if (which == 1 && c.F != null) c.F.SourceLevel = s_windModulation;
                }
            }
        }

        private static Copy Make(int slot, int which)
        {
            if (s_root == null)
            {
                s_root = new GameObject("ElmeLixOutside");
                // The copies outlive scene loads and are reused. Reset only stops them.
                UnityEngine.Object.DontDestroyOnLoad(s_root);
            }
            GameObject go = new GameObject("outside_" + (which == 0 ? "ambience_" : "wind_") + slot);
            go.transform.SetParent(s_root.transform, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.loop = true;
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            // A 1000 m minimum distance with linear rolloff keeps the copy at full level anywhere
            // in range, so its loudness comes only from Target through Fade. Its 3D position still
            // gives the direction.
            s.minDistance = 1000f;
            s.maxDistance = 1001f;
            // No Doppler, so a copy gliding between openings doesn't shift in pitch.
            s.dopplerLevel = 0f;
            s.bypassReverbZones = true;
            s.priority = 16;
            AcousticFilter f = go.AddComponent<AcousticFilter>();
            f.Kind = AcousticFilter.Kinds.Outside;
            return new Copy { Src = s, F = f };
        }

        /// <summary>
        /// A random ambient sound just started: it gets the wall's gain and low-pass like the
        /// loops do, and is kept to be updated as the room is re-measured.
        ///
        /// <paramref name="starting"/> is passed on to <see cref="AcousticFilter.Set"/>.
        /// </summary>
        internal static void Apply(GameObject go, bool starting)
        {
            AcousticFilter f = go.GetComponent<AcousticFilter>();
            if (f == null)
            {
                // The wall changes nothing and no global work is on, so no component is needed
                // yet.
                if (s_gain >= 0.999f && !AcousticFilter.GlobalActive) return;
                f = go.AddComponent<AcousticFilter>();
            }
            f.Hrtf = false;
            f.Placed = false;
            f.Physical(false, false);
            f.Kind = AcousticFilter.Kinds.Ambient;
            // Apply can come again for the same filter, and Contains keeps it listed once.
            if (!RandomAmbients.Contains(f)) RandomAmbients.Add(f);
            f.Set(s_gain, s_cutoff, starting);
            // The processing engages now instead of on the next measure, so a new clip isn't
            // heard unmuffled in between.
            Need(f);
        }

        /// <summary>
        /// The paired removal: drops a filter from the random ambients and gives its source its
        /// own stereo pan back.
        /// </summary>
        internal static void Forget(AcousticFilter f)
        {
            // Only a filter that was listed gets its pan back.
            if (RandomAmbients.Remove(f))
            {
                if (f.SavedAmbientPan && f.Source != null) f.Source.panStereo = f.OriginalAmbientPan;
                f.SavedAmbientPan = false;
            }
        }

        private static void Need(AcousticFilter f)
        {
            bool work = f.Hrtf || s_gain < 0.999f || s_cutoff < 20000f || AcousticFilter.GlobalActive;
            if (!f.enabled) f.enabled = true;
            f.Active = work;
        }

        internal static void Reset()
        {
            RestorePlaced();
            EnvironmentalField.Reset();
            RandomAmbients.Clear();
            s_gain = 1f;
            s_cutoff = 22000f;
            s_inside = 0f;
            s_windLean = 0f;
            s_windModulation = 1f;
            // -1 makes the next Update snap to inside, not glide to it.
            s_insideAt = -1f;
            s_insideTarget = 0f;
            s_bestOpening = 0f;
            s_openingMixTarget = s_openingMix = 0f;
            s_lastRainClip = null;
            s_routedAmbientClip = null;
            s_identifiedWindClip = null;
            s_identifiedIsWind = false;
            s_exposureWindFrom = Vector3.zero;
            s_windWay = Vector3.zero;
            s_exposureTarget = s_exposure = 1f;
            s_windCut = s_windGain = s_bedCut = s_bedGain = -1f;
            s_fieldGain = 1f;
            s_fieldCutoff = 22000f;
            s_fieldPrimed = false;
            s_roofPresence = 0f;
            for (int i = 0; i < Slots; i++)
            {
                Placed[i] = false;
                LastSeen[i] = 0f;
                LastWorldGen[i] = 0;
                for (int w = 0; w < 2; w++)
                {
                    Copy c = Copies[i, w];
                    if (c != null && c.Src != null) c.Src.Stop();
                    if (c != null && c.F != null) c.F.SourceLevel = 1f;
                }
            }
            if (AudioMan.instance == null) return;
            foreach (AudioSource src in new[] { AmbientLoop(AudioMan.instance), WindLoop(AudioMan.instance) })
            {
                if (src == null) continue;
                AcousticFilter f = src.GetComponent<AcousticFilter>();
                if (!ReferenceEquals(f, null))
                {
                    f.Set(1f, 22000f, false);
                    f.SourceLevel = 1f;
                    f.Hrtf = false;
                }
            }
        }

        /// <summary>
        /// What we're doing to the outside sound: the gain & cutoff it arrived at & each
        /// opening's level.
        /// </summary>
        internal static string Now()
        {
            if (s_inside <= 0f) return "outside sound: as the game plays it";
            var b = new System.Text.StringBuilder("outside sound: through the walls ");
            b.Append(Db(s_gain)).Append(" dB at ").Append(s_cutoff.ToString("F0")).Append(" Hz");
            for (int i = 0; i < Slots; i++)
            {
                Copy c = Copies[i, 0];
                if (c == null || c.Src == null || !c.Src.isPlaying || c.Target <= 0f) continue;
                b.Append(", opening ").Append(i + 1).Append(' ').Append(Db(c.Target)).Append(" dB, ")
                    .Append((c.Width * 100f).ToString("F0")).Append("% wide");
            }
            return b.ToString();
        }

        private static string Db(float x)
        {
            // Levels at or below 1e-5 (-100 dB) print as -inf. Example: 0.5 prints as -6.
            return x <= 1e-5f ? "-inf" : (20f * Mathf.Log10(x)).ToString("F0");
        }

        internal static string Summary()
        {
            return "ambience gain " + s_gain.ToString("F2")
                + ", low-pass " + s_cutoff.ToString("F0") + " Hz"
                + ", inside " + s_inside.ToString("F2")
                + ", nearest opening access " + s_bestOpening.ToString("F2")
                + ", routed mix " + s_openingMix.ToString("F2")
                + ", " + EnvironmentalField.Summary()
                + ", roof rain mix " + s_roofPresence.ToString("F2")
                + ", random one-shots " + RandomAmbients.Count;
        }
    }
}
