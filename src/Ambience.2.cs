using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    internal static class Ambience
    {
        static readonly AccessTools.FieldRef<AudioMan, AudioSource> AmbientLoop =
            AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_ambientLoopSource");
        static readonly AccessTools.FieldRef<AudioMan, AudioSource> WindLoop =
            AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_windLoopSource");
        static readonly AccessTools.FieldRef<AudioMan, AudioSource> OceanLoop =
            AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_oceanAmbientSource");
        static float s_gain = 1f, s_cutoff = 22000f;

        // one-shot/random ambients that carry their own AcousticFilter
        static readonly List<AcousticFilter> RandomAmbients = new List<AcousticFilter>(12);

        // --- per-source stereo placement ------------------------------------
        // An ambient that arrives through an opening should lean toward that
        // aperture. Frames that produce no driver sound keep the vanilla
        // stereo assignment.
        static float s_open, s_pan;
        // slowly-tracked lean of the bed + wind loop toward the opening.
        static float s_lean;
        // lean of the wind loop toward the direction the wind comes from.
        static float s_windLean;
        static AudioSource s_leanSrc0, s_leanSrc1;
        static AcousticFilter s_leanF0, s_leanF1;
        // direction TO the opening (world), so a rotating listener re-derives
        // the lean from its new head frame.
        static Vector3 s_openDir;
        // true while the wind loop is leaned toward the wind itself.
        static bool s_windLeanOn;

        internal static void PlaceAsAmbient(AudioSource src) {
            if (!src || src.spatialBlend < 0.5f) return;
            var af = src.GetComponent<AcousticFilter>() ?? src.gameObject.AddComponent<AcousticFilter>();
            if (!af.ConvertedAmbient) { af.ConvertedAmbient = true; af.OldAmbientBlend = src.spatialBlend; }
            src.spatialBlend = 0f;
            // keep its volume; it stays a plain head-relative source for AudioMan
        }

        static void RememberPan(AudioSource src) {
            if (!src) return;
            var af = src.GetComponent<AcousticFilter>() ?? src.gameObject.AddComponent<AcousticFilter>();
            if (!af.SavedAmbientPan) { af.SavedAmbientPan = true; af.OriginalAmbientPan = src.panStereo; }
        }

        // Shutdown and source replacement must not carry an aperture placement
        // beyond the clip that owned it.
        internal static void RestorePlaced()
        {
            foreach (var f in AcousticFilter.Live)
            {
                if (f == null) continue;
                var src = f.Source;
                if (src != null)
                {
                    if (f.ConvertedAmbient) src.spatialBlend = f.OldAmbientBlend;
                    if (f.SavedAmbientPan) src.panStereo = f.OriginalAmbientPan;
                }
                f.ConvertedAmbient = f.SavedAmbientPan = false;
            }
        }

        internal static void Pan(AudioMan man, Transform listener, float dt)
        {
            // Directionality is scenery behaviour: no doorway may steer the
            // ambience direction while Occlusion is off.
            bool active = Plugin.Occlusion.Value && s_open > 0f && Room.Enclosure >= 0.35f && s_openDir.sqrMagnitude > 0f;
            // Openness ramps from 0 at enclosure 0.27 to 1 at 0.93; below the 0.35 gate it stays
            // 0, so an open field never pans.
            float openness = active ? Mathf.Clamp01(Room.Enclosure * 1.5f - 0.4f) : 0f;
            float lateralMuffling = Mathf.Lerp(1f, 0.3f, Room.Enclosure * Room.Enclosure);
            float directCoupling = s_open * s_open /
                Mathf.Max(0.0001f, s_open * s_open + lateralMuffling * lateralMuffling);
            float laterality = active
                ? Mathf.Clamp(Vector3.Dot(listener.right, s_openDir) * 0.8f, -0.8f, 0.8f) * openness * directCoupling
                : 0f;
            // Pan moves at most 2 per second, so a turning head or a flickering portal sweeps the
            // image instead of snapping it.
            s_pan = Mathf.MoveTowards(s_pan, laterality, 2f * dt);
            bool hrtf = Plugin.Hrtf.Value;
            // With HRTF on, the lean grows at 1 per second toward at most 0.8 and stereo pan is
            // held at 0; without HRTF the lean is forced to 0 and pan carries the direction.
            float along = hrtf ? Mathf.MoveTowards(s_lean, openness * 0.8f * directCoupling, dt) : 0f;
            // Wind leans toward the direction it actually comes from while
            // the listener is mostly outdoors.
            var windDir = Vector3.zero;
            float windLean = 0f;
            if (Plugin.Occlusion.Value && EnvMan.instance != null)
            {
                Vector3 horiz = EnvMan.instance.GetWindDir(); horiz.y = 0f;
                if (horiz.sqrMagnitude > 0.0001f)
                {
                    // GetWindDir gives where the wind blows toward; negating it points at where it
                    // comes from, flattened so height does not tilt the lean.
                    windDir = -horiz.normalized;
                    windLean = Mathf.Clamp01(EnvMan.instance.GetWindIntensity()) *
                        Mathf.Clamp01(1f - Room.Enclosure * 1.5f);
                }
            }
            // Wind lean tops out at 0.6, which the loudness step later divides back out to reach
            // full weight.
            s_windLean = Mathf.MoveTowards(s_windLean, windLean * 0.6f, dt);
            // The wind loop follows the wind only while that lean beats the opening lean by a
            // margin; otherwise it shares the bed's opening direction.
            bool windLeaning = s_windLean > along * directCoupling + 0.01f;
            // Runs one more frame after along drops to 0 so the sources are leaned back to full
            // width instead of being left tilted.
            if (along > 0f || s_lean > 0f)
            {
                s_lean = along;
                Vector3 L = s_openDir.sqrMagnitude > 0f ? listener.InverseTransformDirection(s_openDir) : Vector3.forward;
                Lean(AmbientLoop(man), L, s_lean);
                if (!windLeaning) Lean(WindLoop(man), L, s_lean);
            }
            if (hrtf && windLeaning)
                Lean(WindLoop(man), windDir.sqrMagnitude > 0f ? listener.InverseTransformDirection(windDir) : Vector3.forward, s_windLean);
            else if (s_windLeanOn && along <= 0f) Lean(WindLoop(man), Vector3.forward, 0f);
            s_windLeanOn = hrtf && windLeaning;
            float ambientTarget = hrtf ? 0f : s_pan;
            float windTarget = hrtf ? 0f : windLeaning
                ? Mathf.Clamp(Vector3.Dot(listener.right, windDir), -1f, 1f) * s_windLean
                : s_pan;
            var amb = AmbientLoop(man);
            // The vanilla pan is saved before the first overwrite so RestorePlaced can put it
            // back; equal values skip the write and the filter lookup.
            if (amb != null && amb.panStereo != ambientTarget) { RememberPan(amb); amb.panStereo = ambientTarget; }
            var wind = WindLoop(man);
            if (wind != null)
            {
                if (wind.panStereo != windTarget) { RememberPan(wind); wind.panStereo = windTarget; }
                if (s_windLean > 0.001f)
                {
                    // wind from the side is a little louder, wind from behind
                    // a little quieter.
                    var h = listener.forward; h.y = 0f;
                    float fit = h.sqrMagnitude > 0.0001f ? Vector3.Dot(h.normalized, windDir) : 0f;
                    float binaural = Mathf.Abs(Vector3.Dot(listener.right, windDir));
                    // Example at full lean: wind straight from the side gives +2 dB; wind straight
                    // from behind gives -3 dB; from the front gives 0 dB.
                    float loss = (2f * binaural - 3f * Mathf.Max(0f, -fit)) * (s_windLean / 0.6f);
                    // Scales the volume AudioMan set this frame, so it must run after AudioMan's
                    // own volume update or the change would compound.
                    wind.volume *= Mathf.Pow(10f, loss / 20f);
                }
            }
        }

        // Lean a loop source toward a head-relative direction. Up to two
        // sources keep their filter cached; a source without a filter gets
        // one only when there is something to lean.
        static void Lean(AudioSource src, Vector3 local, float amount)
        {
            if (src == null) return;
            // Two cached source/filter pairs cover the bed and wind loops without a GetComponent
            // call every frame.
            AcousticFilter af = src == s_leanSrc0 ? s_leanF0 : src == s_leanSrc1 ? s_leanF1 : null;
            if (af == null)
            {
                af = src.GetComponent<AcousticFilter>();
                // Without a filter and with nothing to lean, no component is added, so an idle
                // source stays unfiltered.
                if (af == null) { if (amount <= 0.01f) return; af = src.gameObject.AddComponent<AcousticFilter>(); }
                // A third source overwrites slot 1; only the first source to arrive keeps slot 0.
                if (s_leanSrc0 == null || s_leanSrc0 == src) { s_leanSrc0 = src; s_leanF0 = af; }
                else { s_leanSrc1 = src; s_leanF1 = af; }
            }
            af.Kind = AcousticFilter.Kinds.Ambient;
            af.Width = 1f - amount;
            af.SetDirection(local);
            // The width is 1 minus the amount, so a lean of 0.8 leaves the source 0.2 wide.
            af.Hrtf = amount > 0.01f;
            Need(af);
        }

        internal static AudioSource Ocean(AudioMan man)
        {
            return OceanLoop(man);
        }

        internal static bool IsAmbient(AudioSource src)
        {
            return AudioMan.instance != null && src.outputAudioMixerGroup != null &&
                src.outputAudioMixerGroup == AudioMan.instance.m_ambientMixer;
        }

        // bed muffling when enclosed.
        internal static void Update(AudioMan man, float enclosure)
        {
            float K = Plugin.Occlusion.Value
                ? Mathf.Clamp(Plugin.OcclusionStrength.Value, 0f, 1.5f) : 0f;
            // listener standing in an opening lifts the muffling on the open
            // ambience. The portal DIRECTION is kept so the airborne sources
            // can be panned toward it.
            s_open = Portals.Openness(out s_openDir);
            // Squared enclosure keeps half-enclosed spaces light: enclosure 0.5, strength 1, no
            // opening gives amt 0.25, gain 0.825.
            float amt = enclosure * enclosure * K * (1f - s_open);
            s_gain = Mathf.Clamp(Mathf.Lerp(1f, 0.3f, amt), 0.05f, 1f);
            // The cutoff is interpolated in log space, so amt 0.5 gives about 3.9 kHz, the
            // geometric mean of 22 kHz and 700 Hz, not the linear midpoint.
            s_cutoff = Mathf.Clamp(Mathf.Exp(Mathf.Lerp(Mathf.Log(22000f), Mathf.Log(700f), amt)), 200f, 22000f);
            Set(AmbientLoop(man)); Set(WindLoop(man));
            // Airborne one-shots are caught with Ambience.Apply and need the
            // same muffling as the loop.
            for (int i = RandomAmbients.Count - 1; i >= 0; i--)
            {
                var r = RandomAmbients[i];
                if (r == null || r.Source == null) { RandomAmbients.RemoveAt(i); continue; }
                r.Set(s_gain, s_cutoff, false);
                Need(r);
            }
        }

        static void Set(AudioSource src)
        {
            if (src == null) return;
            var af = src.GetComponent<AcousticFilter>();
            // No filter is added while the bed is unmuffled and no global processing runs, which
            // keeps the vanilla audio path.
            if (af == null) { if (s_gain >= 0.999f && !AcousticFilter.GlobalActive) return; af = src.gameObject.AddComponent<AcousticFilter>(); }
            af.Kind = AcousticFilter.Kinds.Ambient;
            af.Set(s_gain, s_cutoff, false); Need(af);
        }

        internal static void Apply(GameObject go, bool starting)
        {
            if (starting && s_pan != 0f)
            {
                var a = go.GetComponent<AudioSource>();
                // Adds the current pan into the headroom the clip's own saved pan leaves: p 0.5 with
                // s_pan 0.4 becomes 0.7, so a clip already at one side is not pushed past it.
                if (a != null) { RememberPan(a); float p = a.GetComponent<AcousticFilter>().OriginalAmbientPan; a.panStereo = Mathf.Clamp(p + s_pan * (1f - Mathf.Abs(p)), -1f, 1f); }
            }
            var af = go.GetComponent<AcousticFilter>();
            if (af == null) { if (s_gain >= 0.999f && !AcousticFilter.GlobalActive) return; af = go.AddComponent<AcousticFilter>(); }
            // One-shots are reset to plain head-relative ambients, since a pooled object may still
            // hold placement from an earlier use.
            af.Hrtf = false; af.Placed = false; af.Physical(false); af.Kind = AcousticFilter.Kinds.Ambient;
            if (!RandomAmbients.Contains(af)) RandomAmbients.Add(af);
            af.Set(s_gain, s_cutoff, starting); Need(af);
        }

        internal static void Need(AcousticFilter f)
        {
            bool need = f.Hrtf || s_gain < 0.999f || s_cutoff < 20000f || AcousticFilter.GlobalActive;
            // The component stays enabled and only Active toggles, so a later frame can switch
            // processing back on without re-enabling it.
            if (!f.enabled) f.enabled = true;
            f.Active = need;
        }

        internal static void Reset()
        {
            RestorePlaced();
            RandomAmbients.Clear();
            s_gain = 1f; s_cutoff = 22000f; s_open = 0f; s_lean = 0f;
            var man = AudioMan.instance;
            // Without an AudioMan, s_pan keeps its value; only the loop-independent state has been
            // cleared.
            if (!man) return;
            s_pan = 0f;
            foreach (var src in new[] { AmbientLoop(man), WindLoop(man), OceanLoop(man) })
                if (src)
                {
                    var f = src.GetComponent<AcousticFilter>();
                    // Only Ambient-kind filters drop HRTF; a loop filter of another kind keeps its
                    // own setting.
                    if (f != null) { f.Set(1f, 22000f, false); if (f.Kind == AcousticFilter.Kinds.Ambient) f.Hrtf = false; }
                }
        }

        internal static string WildlifeDiagnostics()
        {
            if (!Plugin.DebugLog.Value) return "";
            var s = new System.Text.StringBuilder("wildlife sources: ");
            AudioMan man = AudioMan.instance;
            if (man != null)
            {
                var env = AmbientLoop(man);
                if (env != null && env.clip != null)
                {
                    AcousticFilter af = env.GetComponent<AcousticFilter>();
                    s.Append("environment=").Append(env.clip.name)
                        .Append(" [").Append(af != null && af.Active ? "filtered" : "unfiltered").Append("]; ");
                }
            }
            int n = 0;
            foreach (var f in AcousticFilter.Live)
            {
                if (f == null || f.Source == null || !f.Source.isPlaying) continue;
                string gameObject = f.name;
                string clip = f.Source.clip != null ? f.Source.clip.name : "";
                if (gameObject.IndexOf("seagull", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    gameObject.IndexOf("bird", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    clip.IndexOf("seagull", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    clip.IndexOf("bird", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                n++;
                // Only the first four matches are listed; the rest are counted in the tail.
                if (n <= 4)
                    s.Append(gameObject).Append('/').Append(clip)
                        .Append(" active=").Append(f.Active)
                        .Append(" kind=").Append(f.Kind)
                        .Append(" distance=").Append(f.LastDist.ToString("F1"))
                        .Append(" blocked=").Append(f.LastOcc.ToString("F2"))
                        .Append(" routed=").Append(f.Routed)
                        .Append(" [").Append(f.Explain()).Append(", ").Append(f.CurrentProcessing()).Append("]; ");
            }
            if (n == 0) s.Append("none captured");
            else if (n > 4) s.Append("plus ").Append(n - 4).Append(" more");
            return s.ToString();
        }

        internal static string Summary()
        {
            return "ambience gain " + s_gain.ToString("F2") + ", low-pass " + s_cutoff.ToString("F0") + " Hz, openness " + s_open.ToString("F2") +
                ", pan " + s_pan.ToString("F2") + ", random one-shots " + RandomAmbients.Count;
        }
    }
}
