/*
 * Models the room around the audio listener and drives one reverb zone from it. On every 0.2 s
 * pass, the Harmony postfix on AudioMan.Update schedules a batched raycast job from the listener.
 * The job casts 64 sphere directions, two offset probes for each direction, and roof probes for
 * the steep ones. Each pass first finishes the previous job and runs Measure on it, then schedules
 * the next cast. Measure turns the hits into enclosure, absorption, volume, surface and decay
 * estimates, smooths them into reverb parameters, and publishes per-ray arrays and scalars that
 * other acoustics code reads. Vanilla reverb zones are suspended while the feature runs and
 * restored when it stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace ElmeLix
{
    internal static class Room
    {
        /// <summary>
        /// Size of every per-ray array. The command buffer holds 3 * Rays + UpCount slots.
        /// </summary>
        private const int Rays = 64;
        /// <summary>
        /// Ray length. A miss counts as reaching this far in the volume estimate.
        /// </summary>
        internal const float MaxDistance = 50f;
        /// <summary>
        /// Seconds between Run passes, and between occlusion voice updates in the tick.
        /// </summary>
        private const float Interval = 0.2f;
        /// <summary>
        /// Blend weight toward each new measurement when enclosure hardly changes.
        /// </summary>
        private const float Smooth = 0.35f;
        /// <summary>
        /// Seconds between sweeps for vanilla zones and forced invalidations.
        /// </summary>
        private const float RescanEvery = 30f;

        // Number of circle rays steep enough to get a roof probe cast back down from above.
        private static readonly int UpCount;

        // Circle rays, two side-offset probes per ray, then the roof probes.
        private static NativeArray<RaycastCommand> s_cmds;
        /// <summary>
        /// Filled by the job in the same index order as s_cmds. It is only read after
        /// s_job.Complete().
        /// </summary>
        private static NativeArray<RaycastHit> s_hits;
        private static JobHandle s_job;
        /// <summary>
        /// True from Submit until the job is completed. Restore and Shutdown complete the job
        /// before touching shared state or disposing the buffers.
        /// </summary>
        private static bool s_pending;

        /// <summary>
        /// Gives each ray its roof-probe slot (or -1) and returns the slot count through count,
        /// which the static initializer stores in UpCount.
        /// </summary>
        private static int[] BuildUpIndex(out int count)
        {
            var idx = new int[Rays];
            count = 0;
            // Each ray steeper than 0.35 gets a compact roof-probe slot; every other ray gets
            // -1. Dirs run from top to bottom, so the slots go to rays 0 to 20 and UpCount is 21.
            // Measure tests the same y > 0.35, so every roof ray has a slot.
            for (int i = 0; i < Rays; i++) idx[i] = Dirs[i].y > 0.35f ? count++ : -1;
            return idx;
        }

        /// <summary>
        /// Golden-spiral unit directions. Index 0 points almost straight up (y 0.984) and index 63
        /// almost straight down (y −0.984).
        /// </summary>
        private static readonly Vector3[] Dirs = BuildDirs();
        /// <summary>
        /// Static initializers run in textual order, so Dirs is already filled when BuildUpIndex
        /// reads it.
        /// </summary>
        private static readonly int[] UpIndex = BuildUpIndex(out UpCount);
        /// <summary>
        /// Scene zones suspended by RemoveZone, each with the enabled flag to put back. The 48 is
        /// only the starting capacity.
        /// </summary>
        private static readonly List<VanillaZone> VanillaZones = new List<VanillaZone>(48);
        /// <summary>
        /// Forces the next Run pass to cast even if the listener has not moved. It starts true so
        /// the first pass always casts.
        /// </summary>
        private static bool s_roomDirty = true;

        /// <summary>
        /// Time.time deadlines. At zero they are due on the first tick.
        /// </summary>
        private static float s_next, s_nextScan, s_nextLog, s_nextVoice, s_nextRecheck;
        /// <summary>
        /// The hit chosen by Pick for each ray. It stays valid after the pass for
        /// EnvironmentalField and the wall lookups.
        /// </summary>
        private static readonly RaycastHit[] Picked = new RaycastHit[Rays];
        /// <summary>
        /// Origin of the cast being measured. Measure uses it instead of the current position, so
        /// results match where the rays started.
        /// </summary>
        private static Vector3 s_from;
        /// <summary>
        /// Mean transmission of the built roof overhead. Measure only overwrites these when some
        /// roof weight was found, so they keep their last value otherwise.
        /// </summary>
        internal static float RoofGain = 1f, RoofCutoff = 22000f;
        internal static readonly bool[] Hit = new bool[Rays], Tree = new bool[Rays];
        /// <summary>
        /// Whether the picked solid of each ray is built.
        /// </summary>
        private static readonly bool[] Built = new bool[Rays];
        /// <summary>
        /// −1, or the distance to the farthest built neighbour when the ray passes through a gap in
        /// the build.
        /// </summary>
        private static readonly float[] Opening = new float[Rays];
        /// <summary>
        /// −1, or the index of the neighbouring ray whose hit closes this ray's opening.
        /// </summary>
        private static readonly int[] SealedBy = new int[Rays];
        /// <summary>
        /// Surface distance, or MaxDistance on a miss.
        /// </summary>
        internal static readonly float[] Dist = new float[Rays];
        /// <summary>
        /// Absorption at the hit. It is 1 on a miss.
        /// </summary>
        internal static readonly float[] Alpha = new float[Rays];
        /// <summary>
        /// |cos| between the ray and the surface normal.
        /// </summary>
        internal static readonly float[] Facing = new float[Rays];

        /// <summary>
        /// Radius of the sphere cast that tests whether an opening is sealed. It is also added to
        /// that cast's length.
        /// </summary>
        private const float ApertureProbe = 0.1f;

        /// <summary>
        /// Resolved on first use. Zero means not yet looked up.
        /// </summary>
        private static int s_mask;

        private static AudioReverbZone s_zone;
        /// <summary>
        /// The transform s_zone is parented to, so reparenting only happens when the listener
        /// changes.
        /// </summary>
        private static Transform s_zoneParent;
        /// <summary>
        /// Last listener transform seen by the tick. Changing it triggers a fresh cast.
        /// </summary>
        private static Transform s_listener;

        /// <summary>
        /// Reverb settings in AudioReverbZone units: levels as whole numbers, times in seconds.
        /// </summary>
        private struct Params
        {
            internal float Room, RoomHF, Decay, DecayHF, Reflections, ReflectionsDelay, Reverb, ReverbDelay;
            /// <summary>
            /// Mathf.Lerp clamps t to 0–1, so t = 1 returns b exactly.
            /// </summary>
            internal static Params Lerp(Params a, Params b, float t)
            {
                return new Params
                {
                    Room = Mathf.Lerp(a.Room, b.Room, t),
                    RoomHF = Mathf.Lerp(a.RoomHF, b.RoomHF, t),
                    Decay = Mathf.Lerp(a.Decay, b.Decay, t),
                    DecayHF = Mathf.Lerp(a.DecayHF, b.DecayHF, t),
                    Reflections = Mathf.Lerp(a.Reflections, b.Reflections, t),
                    ReflectionsDelay = Mathf.Lerp(a.ReflectionsDelay, b.ReflectionsDelay, t),
                    Reverb = Mathf.Lerp(a.Reverb, b.Reverb, t),
                    ReverbDelay = Mathf.Lerp(a.ReverbDelay, b.ReverbDelay, t),
                };
            }
            /// <summary>
            /// Each value is clamped before assignment, and the level fields truncate toward zero
            /// through the int cast, so −150.7 becomes −150.
            /// </summary>
            internal void ApplyTo(AudioReverbZone z)
            {
                z.room = (int)Mathf.Clamp(Room, -10000f, 0f);
                z.roomHF = (int)Mathf.Clamp(RoomHF, -10000f, 0f);
                z.decayTime = Mathf.Clamp(Decay, 0.1f, 20f);
                z.decayHFRatio = Mathf.Clamp(DecayHF, 0.1f, 2f);
                z.reflections = (int)Mathf.Clamp(Reflections, -10000f, 1000f);
                z.reflectionsDelay = Mathf.Clamp(ReflectionsDelay, 0f, 0.3f);
                z.reverb = (int)Mathf.Clamp(Reverb, -10000f, 2000f);
                z.reverbDelay = Mathf.Clamp(ReverbDelay, 0f, 0.1f);
            }
            /// <summary>
            /// Per-field thresholds keep the zone from being rewritten for small drifts. For
            /// example, Room moving by 10 with every other field still does not count as a
            /// difference.
            /// </summary>
            internal bool Differs(Params o)
            {
                return Mathf.Abs(Room - o.Room) > 15f || Mathf.Abs(RoomHF - o.RoomHF) > 25f
                    || Mathf.Abs(Decay - o.Decay) > 0.03f || Mathf.Abs(DecayHF - o.DecayHF) > 0.02f
                    || Mathf.Abs(Reflections - o.Reflections) > 25f
                    || Mathf.Abs(ReflectionsDelay - o.ReflectionsDelay) > 0.002f
                    || Mathf.Abs(Reverb - o.Reverb) > 25f
                    || Mathf.Abs(ReverbDelay - o.ReverbDelay) > 0.002f;
            }
            public override string ToString()
            {
                return "room " + Room.ToString("F0") + " hf " + RoomHF.ToString("F0")
                    + " decay " + Decay.ToString("F2") + "s hfRatio " + DecayHF.ToString("F2")
                    + " refl " + Reflections.ToString("F0") + "/" + (ReflectionsDelay * 1000f).ToString("F0")
                    + "ms late " + Reverb.ToString("F0") + "/" + (ReverbDelay * 1000f).ToString("F0") + "ms";
            }
        }

        /// <summary>
        /// RemoveZone only records zones that are enabled, so Enabled is true for every entry it
        /// adds.
        /// </summary>
        private struct VanillaZone
        {
            internal AudioReverbZone Zone;
            internal bool Enabled;
        }

        /// <summary>
        /// s_current is the smoothed target. s_applied is what was last written to the zone. The
        /// two flags say whether each holds a value.
        /// </summary>
        private static Params s_current, s_applied;
        private static bool s_haveCurrent, s_haveApplied;
        /// <summary>
        /// s_restoreComplete stops Restore from repeating on each inactive pass. s_wet is the last
        /// wet-environment state seen.
        /// </summary>
        private static bool s_haveCast, s_restoreComplete, s_wet;
        /// <summary>
        /// Used for the 0.18 m skip test in Run (0.0324 = 0.18²).
        /// </summary>
        private static Vector3 s_lastCastPosition;

        /// <summary>
        /// Results of the last Measure for other code. Enclosure is the weighted share of upward
        /// rays that are closed. WallBed is the RMS of wall transmission.
        /// </summary>
        internal static float Enclosure, Closed, BuiltRoof, WallBed;
        /// <summary>
        /// These ground defaults are also the values Restore resets to. Critical is not reset
        /// there.
        /// </summary>
        internal static float GroundSoftness = 0.5f;
        internal static float GroundReceiverHeight = 1.5f;
        internal static float GroundPorous = 1f;
        internal static float Critical = 5f;
        private const float RoomScale = 0.5f;                // game metres stand for real ones
        private const float LivedIn = 0.1f;
        private static float s_path, s_alpha, s_decay;       // last measurement, for the log

        /// <summary>
        /// The AudioMan whose fade was shortened, its own fade time, and when to put it back. Zero
        /// means nothing is pending.
        /// </summary>
        private static AudioMan s_fastAmbientMan;
        private static float s_fastAmbientOriginal;
        private static float s_fastAmbientUntil;
        private const float BoundaryAmbientFade = 0.25f;

        /// <summary>
        /// Snapshot taken in Measure and printed by WriteLog at the start of the next Run pass.
        /// </summary>
        private static bool s_logDue;
        private static float s_logEnclosure, s_logNearest, s_logOpen, s_logVolume;
        private static int s_logGaps;
        private static string s_logNow = "";

        /// <summary>
        /// Share of a closed ray that a tree hit counts for in the enclosure sums.
        /// </summary>
        internal const float TreeWeight = 0.15f;
        /// <summary>
        /// Absorption of the water surface. It is also the floor of meanAlpha.
        /// </summary>
        internal const float WaterAbsorb = 0.01f;

        /// <summary>
        /// Absorption per class index returned by GroundClassAt. Index 3 is also used for a
        /// non-heightmap solid with no own value.
        /// </summary>
        private static readonly float[] GroundClass = { 0.891f, 0.791f, 0.611f, 0.413f, 0.251f, 0.105f, 0.022f, 0.004f };

        /// <summary>
        /// Makes the next Run pass cast even when the listener is still, and counts the call in
        /// RoomStats.
        /// </summary>
        internal static void Invalidate()
        {
            s_roomDirty = true;
            RoomStats.Invalidated++;
        }

        /// <summary>
        /// Uses the solid's own gain and cutoff when either is non-trivial. Otherwise it takes a
        /// transmission energy and band from Occlusion for the fixed material value shown, and
        /// decodes them with SpectralPaths.
        /// </summary>
        private static void Through(Solids.Info s, out float gain, out float cutoff)
        {
            if (s.First < 1f || s.Cut < 22000f)
            {
                gain = s.First;
                cutoff = s.Cut;
                return;
            }
            Occlusion.TransmissionEnergy((WearNTear.MaterialType)(-1), out float energy, out float band);
            SpectralPaths.Decode(energy, band, out gain, out cutoff);
        }

        /// <summary>
        /// True only once Measure has run and a cast is on record. Restore clears s_haveCast, which
        /// makes this false until the next cast.
        /// </summary>
        internal static bool WindSurveyReady { get { return s_haveCurrent && s_haveCast; } }

        // Crossing between inside and outside changes the ambience a lot; briefly shorten
        // AudioMan's ambient fade so it follows the crossing.
        private static void SpeedAmbientAtBoundary()
        {
            AudioMan a = AudioMan.instance;
            if (a == null) return;
            // A different AudioMan instance: give the old one its fade back first, then capture
            // this one's own value.
            if (s_fastAmbientMan != a)
            {
                RestoreAmbientFade();
                s_fastAmbientMan = a;
                s_fastAmbientOriginal = a.m_ambientFadeTime;
            }
            // Each crossing pushes the restore time to 3 s from now. Run restores the fade after
            // that.
            s_fastAmbientUntil = Time.time + 3f;
            // Min keeps a fade that is already shorter than 0.25 s.
            a.m_ambientFadeTime = Mathf.Min(s_fastAmbientOriginal, BoundaryAmbientFade);
        }

        private static void RestoreAmbientFade()
        {
            // Restores only if the fade still holds the value set here, so a change made elsewhere
            // in the meantime is left alone.
            if (s_fastAmbientMan != null && Mathf.Abs(s_fastAmbientMan.m_ambientFadeTime - Mathf.Min(s_fastAmbientOriginal, BoundaryAmbientFade)) < 0.001f)
                s_fastAmbientMan.m_ambientFadeTime = s_fastAmbientOriginal;
            s_fastAmbientMan = null;
            s_fastAmbientUntil = 0f;
        }

        internal static int Mask
        {
            get
            {
                // The mask is cached after the first lookup. A zero result would be looked up
                // again on the next call.
                if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
                return s_mask;
            }
        }

        /// <summary>
        /// Spreads Rays directions evenly over the sphere. y steps from +1 to −1 at bin centres,
        /// the radius is √(1−y²), and the azimuth advances by the golden angle π(3−√5) ≈ 2.4 rad.
        /// For example, i = 0 gives y = 1 − 0.5/64·2 = 0.984. Each ray stands for an equal 4π/64 of
        /// solid angle.
        /// </summary>
        private static Vector3[] BuildDirs()
        {
            var d = new Vector3[Rays];
            float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < Rays; i++)
            {
                float y = 1f - ((i + 0.5f) / Rays) * 2f;
                float r = Mathf.Sqrt(1f - y * y);
                float t = golden * i;
                d[i] = new Vector3(Mathf.Cos(t) * r, y, Mathf.Sin(t) * r);
            }
            return d;
        }

        /// <summary>
        /// 64 centre rays + 128 offset probes + 21 roof probes = 213 commands and hits.
        /// </summary>
        private static void EnsureArrays()
        {
            RayJobs.EnsureFixed(ref s_cmds, ref s_hits, 3 * Rays + UpCount);
        }

        /// <summary>
        /// Creates the single User-preset zone on first use and keeps it at the listener's local
        /// origin. A newly created zone clears both have-flags, so the first measurement is applied
        /// unsmoothed.
        /// </summary>
        private static void Setup(Transform listener)
        {
            EnsureArrays();
            if (s_zone == null)
            {
                var go = new GameObject("ElmeLixZone");
                s_zone = go.AddComponent<AudioReverbZone>();
                s_zone.reverbPreset = AudioReverbPreset.User;
                s_zone.minDistance = 5000f; s_zone.maxDistance = 6000f;   // one blend field for the whole area
                s_zone.diffusion = 100f; s_zone.density = 100f;
                s_zoneParent = null;
                s_haveCurrent = false;
                s_haveApplied = false;
            }
            // Reparent only when the listener transform changes, not on every pass.
            if (s_zoneParent != listener)
            {
                s_zoneParent = listener;
                s_zone.transform.SetParent(listener, false);
                s_zone.transform.localPosition = Vector3.zero;
            }
            if (!s_zone.enabled) s_zone.enabled = true;
        }

        // Vanilla zones compete with ours while the feature is on. Suspend them and remember their
        // state, so turning the feature off restores them exactly.
        internal static bool RemoveZone(AudioReverbZone z)
        {
            // Rejects null, our own zone, zones that are already disabled, and any call while the
            // feature or room reverb is off. Returns true only for a zone suspended here for the
            // first time.
            if (z == null || z == s_zone
                    || !Plugin.Enabled.Value || !Plugin.RoomReverb.Value || !z.enabled) return false;
            for (int i = 0; i < VanillaZones.Count; i++)
            {
                // A recorded zone that was enabled again is switched off again. It returns false,
                // and the flag stored at first suspension is kept.
                if (VanillaZones[i].Zone == z)
                {
                    z.enabled = false;
                    return false;
                }
            }
            // Destroyed scene zones are null Unity objects; compact once the list grows.
            if (VanillaZones.Count > 128)
                for (int i = VanillaZones.Count - 1; i >= 0; i--)
                    if (VanillaZones[i].Zone == null) VanillaZones.RemoveAt(i);
            // The flag is captured before the zone is disabled below.
            VanillaZones.Add(new VanillaZone { Zone = z, Enabled = z.enabled });
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[acoustics] suspended vanilla reverb zone " + z.name);
            z.enabled = false;
            return true;
        }

        /// <summary>
        /// Run on each rescan. With room reverb off it puts the zones back instead of sweeping.
        /// With it on, it suspends every active zone found in the scene.
        /// </summary>
        private static void RemoveVanilla()
        {
            if (!Plugin.RoomReverb.Value)
            {
                RestoreZones();
                return;
            }
            foreach (AudioReverbZone z in UnityEngine.Object.FindObjectsByType<AudioReverbZone>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                RemoveZone(z);
        }

        /// <summary>
        /// Disables our zone and restores every recorded zone. Clearing s_haveApplied makes the
        /// next Measure write the current parameters once our zone is enabled again.
        /// </summary>
        private static void RestoreZones()
        {
            if (s_zone != null && s_zone.enabled) s_zone.enabled = false;
            // A scene object may be destroyed while hidden. Restoring a null Unity object would
            // throw during shutdown or a feature toggle; drop those references instead.
            for (int i = 0; i < VanillaZones.Count; i++)
            {
                VanillaZone z = VanillaZones[i];
                if (z.Zone != null) z.Zone.enabled = z.Enabled;
            }
            VanillaZones.Clear();
            s_haveApplied = false;
        }

        /// <summary>
        /// Returns everything to the unmodified state. The pending job is completed and then
        /// dropped, since s_pending is cleared without Measure running on it. Clearing s_haveCast
        /// and setting s_roomDirty makes the next active pass cast again from scratch.
        /// </summary>
        private static void Restore()
        {
            s_restoreComplete = true;
            RestoreAmbientFade();
            RestoreZones();
            if (s_pending) { s_job.Complete(); s_pending = false; }
            Ambience.Reset();
            s_roomDirty = true;
            s_haveCast = false;
            s_wet = false;
            Enclosure = 0f; Closed = 0f; BuiltRoof = 0f; WallBed = 0f;
            GroundSoftness = 0.5f; GroundReceiverHeight = 1.5f; GroundPorous = 1f;
            Portals.List.Clear();
            SharedEdges.Clear();
        }

        /// <summary>
        /// The job is completed before the native buffers are disposed, because a running job still
        /// writes into s_hits.
        /// </summary>
        internal static void Shutdown()
        {
            if (s_pending) { s_job.Complete(); s_pending = false; }
            EnvironmentalField.Reset();
            Restore();
            if (s_zone != null) UnityEngine.Object.Destroy(s_zone.gameObject);
            if (s_cmds.IsCreated) s_cmds.Dispose();
            if (s_hits.IsCreated) s_hits.Dispose();
        }

        /// <summary>
        /// Weights each ray that is not pointing into the ground by how much it faces windFrom,
        /// plus 0.3 of its upward part. It returns the open share of that weight, and in way the
        /// weighted direction of the open rays. For example, a vertical ray under horizontal wind
        /// has weight 0.3 × 0.98 ≈ 0.3. With no weight at all it returns 1.
        /// </summary>
        internal static float Exposure(Vector3 windFrom, out Vector3 way)
        {
            float open = 0f, total = 0f; way = Vector3.zero;
            for (int i = 0; i < Rays; i++)
            {
                if (Dirs[i].y < -0.1f) continue;                      // rays into the ground are no exits
                float w = Mathf.Max(0f, Vector3.Dot(Dirs[i], windFrom)) + 0.3f * Mathf.Max(0f, Dirs[i].y);
                if (w <= 0f) continue;
                total += w;
                // A ray also counts as open when its surface is more than 12 m away.
                if (Out(i) || Dist[i] > 12f) { open += w; way += Dirs[i] * w; }
            }
            if (way.sqrMagnitude > 1e-6f) way.Normalize();
            return total > 0f ? open / total : 1f;
        }

        // A ray that leaves the space: no hit or an opening, and not sealed by the surrounding build.
        internal static bool Out(int i)
        {
            return (!Hit[i] || Opening[i] >= 0f) && SealedBy[i] < 0;
        }

        // The ray whose hit bounds ray i: its sealing neighbour if it has one, else itself.
        internal static int AcousticBoundary(int i)
        {
            return SealedBy[i] < 0 ? i : SealedBy[i];
        }

        // An opening that no neighbour seals.
        internal static bool PortalEvidence(int i)
        {
            return Opening[i] >= 0f && SealedBy[i] < 0;
        }

        /// <summary>
        /// Prints the snapshot taken by the previous Measure exactly once, then clears the flag.
        /// </summary>
        private static void WriteLog()
        {
            if (!s_logDue) return;
            s_logDue = false;
            Plugin.Log.LogInfo(s_logNow);
            Plugin.Log.LogInfo("[acoustics] space: enclosed " + s_logEnclosure.ToString("P0")
                + ", volume " + s_logVolume.ToString("F0") + " m3 (" + s_logGaps + " rays out through gaps), size " + s_path.ToString("F1") + " m (nearest " + s_logNearest.ToString("F1")
                + " m), absorption " + s_alpha.ToString("F2") + " (open " + s_logOpen.ToString("P0") + "), RT60 " + s_decay.ToString("F2") + " s -> " + s_current
                + "; " + Portals.Summary() + "; " + Ocean.Summary() + "; " + Ambience.Summary() + "; " + Spawned.Summary()
                + ", following their owner " + Follow.Count + "; " + Underwater.Summary() + "; " + Occlusion.Summary() + "; " + Budget.Summary()
                + "; " + Budget.Loudness() + "; " + AcousticFilter.DiagnosticsSummary() + "; " + Batch.Summary() + "; " + Starts.Summary()
                + "; " + SharedEdges.Summary() + "; " + RoomStats.Summary() + "; " + Cost.Report() + "; " + Budget.Toggles());
            AcousticTrace.Emit();
        }

        // Of the centre ray and its two side-offset copies, keep the centre hit unless it missed,
        // or it slipped past a built edge that both side copies hit well before it and agree on.
        private static RaycastHit Pick(int i)
        {
            // Buffer layout: the centre ray is at i, and its two offset probes are at Rays + 2i
            // and Rays + 2i + 1.
            RaycastHit main = s_hits[i], side = s_hits[Rays + 2 * i], up = s_hits[Rays + 2 * i + 1];
            // If either offset probe missed, the centre result stands, even when the centre also
            // missed.
            if (side.colliderInstanceID == 0 || up.colliderInstanceID == 0) return main;
            // The centre missed while both offsets hit: take the nearer offset.
            if (main.colliderInstanceID == 0) return side.distance <= up.distance ? side : up;
            // Example: centre 3.0 m, offsets 2.5 m and 2.6 m, both on built solids. Both are more
            // than 0.12 m shorter and within 0.25 m of each other, so 2.5 m is picked.
            if (side.distance + 0.12f < main.distance && up.distance + 0.12f < main.distance
                    && Mathf.Abs(side.distance - up.distance) < 0.25f
                    && Solids.Of(side)?.Built == true && Solids.Of(up)?.Built == true)
                return side.distance <= up.distance ? side : up;
            return main;
        }

        /// <summary>
        /// Turns the finished cast into this pass's room estimate. It runs three passes over the
        /// rays: surface, ground and roof data; then openings and their seals; then enclosure and
        /// distance statistics. After that come volume, surface and decay, smoothing, zone update,
        /// and the hand-off to portals, the environmental field and ambience.
        /// </summary>
        private static void Measure()
        {
            int upward = 0, roofRays = 0, walls = 0;
            float unbuiltUp = 0f, unbuiltAlpha = 0f, builtUp = 0f, closedWeight = 0f;
            float roofed = 0f, roofGain = 0f, roofLogCut = 0f, roofWeight = 0f;
            float groundSum = 0f, porous = 0f, heightSum = 0f, groundWeight = 0f;
            float wallSum = 0f, upClosed = 0f, slantSum = 0f, alphaSum = 0f, gapSum = 0f;
            // The three smallest blocked distances, found by insertion. Any left at MaxDistance
            // mean fewer than three closed rays.
            float nearest = MaxDistance, second = MaxDistance, third = MaxDistance;

            for (int i = 0; i < Rays; i++)
            {
                Picked[i] = Pick(i);
                // On a miss, Surface gives Dist = MaxDistance and Alpha = 1.
                Hit[i] = Surface(s_from, Dirs[i], Picked[i], MaxDistance, out _, out var n, out Dist[i], out Alpha[i], out Tree[i]);
                Facing[i] = Mathf.Abs(Vector3.Dot(Dirs[i], n));
                var picked = Hit[i] ? Solids.Of(Picked[i]) : null;
                Built[i] = picked != null && picked.Built;
                // Ground close below the listener sets the ground effect.
                if (Hit[i] && Dirs[i].y < -0.4f)
                {
                    float z = -Dirs[i].y;
                    // z is the cosine from straight down. Only hits within 4 m sideways and 24 m
                    // below count toward the ground estimate.
                    float horizontal = Dist[i] * Mathf.Sqrt(1f - z * z), vertical = Dist[i] * z;
                    if (horizontal < 4f && vertical < 24f)
                    {
                        // Steep, close hits weigh most. Straight down at 2 m: z ≈ 0.98, horizontal
                        // ≈ 0.35, weight ≈ 0.98 / 1.18 ≈ 0.83.
                        float weight = z / (1f + horizontal * 0.5f);
                        // Maps absorption 0.105 → 0 and 0.611 → 1. For example, 0.413 gives 0.308
                        // / 0.506 ≈ 0.61. Non-ground hits add 0.
                        float ground = picked != null && (picked.Ground || picked.Hm != null)
                            ? Mathf.Clamp01((Alpha[i] - 0.105f) / 0.506f) : 0f;
                        groundSum += ground * weight;
                        if (picked != null && (picked.Ground || picked.Hm != null) && Alpha[i] >= 0.40f) porous += weight;
                        // Receiver height per hit is clamped to 1.5–4.6 before averaging.
                        heightSum += Mathf.Clamp(vertical, 1.5f, 4.6f) * weight;
                        groundWeight += weight;
                    }
                }
                // Same y > 0.35 test as BuildUpIndex, so roofRays always reaches 21.
                if (Dirs[i].y > 0.35f)
                {
                    roofRays++;
                    if (picked != null && picked.Built && UpIndex[i] >= 0)
                    {
                        // The roof probe starts 50 m out along the ray and points back toward the
                        // listener, so it hits the outermost surface on that line.
                        RaycastHit roof = s_hits[3 * Rays + UpIndex[i]];
                        var above = roof.colliderInstanceID != 0 ? Solids.Of(roof) : null;
                        // If the probe missed, hit something unbuilt, or hit the same solid, the
                        // first hit is treated as the roof itself.
                        bool sameSolid = above == null || !above.Built || above == picked;
                        Solids.Info overhead = sameSolid ? picked : above;
                        float height = sameSolid ? Dist[i] * Dirs[i].y : roof.point.y - s_from.y;
                        // Weighted by how closed the roof solid is and by a height factor from
                        // WeatherAcoustics.
                        float weight = (1f - Mathf.Clamp01(overhead.OpenFraction)) * WeatherAcoustics.RoofImpactWeight(height);
                        roofed += weight;
                        // With a separate built roof above the first cover, the two transmissions
                        // stack. Gains 0.5 and 0.4 give 0.2, and the lower cutoff wins.
                        Through(overhead, out float overheadGain, out float overheadCut);
                        if (!sameSolid)
                        {
                            Through(picked, out float coverGain, out float coverCut);
                            overheadGain *= coverGain;
                            overheadCut = Mathf.Min(overheadCut, coverCut);
                        }
                        roofGain += overheadGain * weight;
                        // The log sum gives a weighted geometric mean at 575. Cutoffs of 1000 and
                        // 10000 with equal weight give 3162. The floor of 20 keeps the log finite.
                        roofLogCut += Mathf.Log(Mathf.Max(20f, overheadCut)) * weight;
                        roofWeight += weight;
                    }
                }
            }

            // Adjacent ray indices for each ray, used by the two opening passes.
            var nb = Portals.NeighboursOf(Dirs);

            // A free ray between built neighbours that reaches past them is an opening in that build.
            for (int i = 0; i < Rays; i++)
            {
                Opening[i] = -1f;
                if (Built[i]) continue;
                float capRadius = -1f;
                foreach (int j in nb[i])
                {
                    if (!Built[j]) continue;
                    capRadius = Mathf.Max(capRadius, Dist[j]);
                }
                // Example: built neighbours at 3 m and 4 m and this ray hitting at 10 m gives
                // Opening 4. A ray that falls short of every built neighbour is no opening.
                if (capRadius > 0f && (!Hit[i] || Dist[i] > capRadius)) Opening[i] = capRadius;
            }
            // An opening ringed only by built rays may still be closed: probe out to the farthest neighbour.
            for (int i = 0; i < Rays; i++)
            {
                SealedBy[i] = -1;
                if (Opening[i] < 0f) continue;

                // The candidate is the farthest neighbour, but only if every neighbour is built. A
                // single unbuilt neighbour cancels it.
                int candidate = -1;
                foreach (int j in nb[i])
                {
                    if (!Built[j]) { candidate = -1; break; }
                    if (candidate < 0 || Dist[j] > Dist[candidate]) candidate = j;
                }
                // If the thin sphere cast reaches the candidate's distance without touching
                // anything, the gap is real and stays unsealed. A hit makes this ray sealed by the
                // candidate.
                if (candidate >= 0 && !Physics.SphereCast(s_from, ApertureProbe, Dirs[i],
                        out _, Dist[candidate] + ApertureProbe, Mask, QueryTriggerInteraction.Ignore))
                    candidate = -1;
                SealedBy[i] = candidate;
            }

            for (int i = 0; i < Rays; i++)
            {
                // A ray counts here only if it hit and is not an opening. blocked is then the share
                // of it that the hit solid blocks.
                bool closedRay = Hit[i] && Opening[i] < 0f;
                var h = closedRay ? Solids.Of(Picked[i]) : null;
                float blocked = closedRay && h != null ? 1f - h.OpenFraction : 0f;
                // y > −0.05 covers rays 0 to 33, so upward reaches 34.
                if (Dirs[i].y > -0.05f)
                {
                    upward++;
                    if (closedRay)
                    {
                        float weight = (Tree[i] ? TreeWeight : 1f) * blocked;
                        upClosed += weight;
                        if (Built[i]) builtUp += weight; else { unbuiltUp += weight; unbuiltAlpha += Alpha[i] * weight; }
                    }
                }
                // The ray's own hit if it is closed and built, else its sealing neighbour, else
                // −1.
                int wallRay = closedRay && Built[i] ? i : SealedBy[i];
                if (wallRay >= 0)
                {
                    var wallInfo = Solids.Of(Picked[wallRay]);
                    if (wallInfo != null && wallInfo.Wall)
                    {
                        // Squares of wall transmission. WallBed takes their root mean.
                        wallSum += wallInfo.First * wallInfo.First;
                        walls++;
                    }
                }
                gapSum += 1f - blocked;
                // Misses, openings and fully open solids add only to gapSum. They never enter the
                // distance or absorption averages.
                if (blocked <= 0f) continue;
                closedWeight += blocked;
                float d = Dist[i];
                slantSum += d * blocked;
                alphaSum += Alpha[i] * blocked;
                if (d < nearest) { third = second; second = nearest; nearest = d; }
                else if (d < second) { third = second; second = d; }
                else if (d < third) third = d;
            }
            float enclosed = upward > 0 ? upClosed / upward : 0f;
            float upOpen = upward - upClosed;
            // Unbuilt cover is weighed against open sky by its absorption. Example: 17 of 34
            // upward rays closed, all by unbuilt cover with alpha 0.1. Then unbuiltAlpha is 1.7,
            // alphaOpen is 17 / 18.7 ≈ 0.91, and closed is 0.5 × 0.09 ≈ 0.045. All-built cover
            // gives closed = enclosed.
            float alphaOpen = upOpen > 0f ? upOpen / (upOpen + unbuiltAlpha) : 0f;
            float closed = unbuiltUp + builtUp > 0f ? enclosed * Mathf.Lerp(1f - alphaOpen, 1f, builtUp / (unbuiltUp + builtUp)) : 0f;
            float slantMean = closedWeight > 0f ? slantSum / closedWeight : MaxDistance;
            float openAlpha = closedWeight > 0f ? alphaSum / closedWeight : 1f;
            // Gaps count as fully absorbing. Example: 32 blocked rays at 0.05 plus 32 gaps give
            // (1.6 + 32) / 64 = 0.525.
            float meanAlpha = Mathf.Max(WaterAbsorb, (alphaSum + gapSum) / Rays);

            // Volume and surface of the space, each ray standing for its share of the sphere.
            float volume = 0f, surface = 0f;
            for (int i = 0; i < Rays; i++)
            {
                bool closedRay = Hit[i] && Opening[i] < 0f;
                // An opening reaches only as far as its rim. The part of a hit that lets sound
                // through (see) counts as reaching the full 50 m.
                float reach = Opening[i] >= 0f ? Opening[i] : Hit[i] ? Dist[i] : MaxDistance;
                float see = 0f;
                if (Hit[i])
                {
                    Solids.Info info = Solids.Of(Picked[i]);
                    see = info == null ? 0f : info.OpenFraction;
                }
                volume += (1f - see) * reach * reach * reach + see * MaxDistance * MaxDistance * MaxDistance;
                // The facing floor of 0.2 limits a grazing hit to five times its head-on area.
                float facing = closedRay ? Mathf.Max(Facing[i], 0.2f) : 1f;
                surface += (1f - see) * reach * reach / facing + see * MaxDistance * MaxDistance;
            }
            volume *= 0.06544985f;      // 4/3 pi over the ray count
            surface *= 0.19634955f;     // 4 pi over the ray count

            // 4V/S. For a sphere of radius r hit head-on by every ray this is 4r/3.
            float meanFreePath = surface > 0f ? 4f * volume / surface : slantMean;
            // 0.04 × 4V/S / −ln(1−a) is the Eyring formula, since 0.161 / 4 ≈ 0.04. For a path of
            // 4 and a = 0.1: 0.16 / 0.105 ≈ 1.52 s.
            float t60 = Mathf.Clamp(0.04f * meanFreePath / Eyring(meanAlpha), 0.1f, 8f);
            // The decay sent to the zone halves the path and adds 0.1 × enclosed to the
            // absorption, so it comes out shorter than t60.
            float decay = Mathf.Clamp(0.04f * meanFreePath * 0.5f / Eyring(meanAlpha + 0.1f * enclosed), 0.1f, 8f);
            // Critical distance from volume and t60, smoothed into Critical below.
            float critical = 0.057f * Mathf.Sqrt(volume / t60);
            float nearMean = (nearest + second + third) / 3f;
            // Zero at an absorption of 0.05 and negative above it. a = 0.2 gives 1000 × log10(4 ×
            // 0.0526) ≈ −677. a = 1 makes the log −∞ and is clamped to −3000.
            float absorbDb = Mathf.Clamp(1000f * Mathf.Log10((1f - openAlpha) / openAlpha * 0.05f / 0.95f), -3000f, 0f);
            float lateMix = Mathf.Clamp01(enclosed * (1f + absorbDb / 3000f));

            var next = new Params
            {
                Room = Mathf.Lerp(-2600f, -150f + absorbDb, enclosed),
                RoomHF = Mathf.Lerp(-150f, -2600f, Mathf.Clamp01(openAlpha * 2.5f)) - 400f * enclosed,
                Decay = decay,
                DecayHF = Mathf.Lerp(1.2f, 0.3f, Mathf.Clamp01(openAlpha * 2.5f)),
                Reflections = Mathf.Lerp(-2600f, -250f + absorbDb * 0.6f, enclosed) - 300f * enclosed,
                ReflectionsDelay = Mathf.Clamp(2f * nearMean * RoomScale / 343f, 0.002f, 0.3f),
                Reverb = Mathf.Lerp(-2200f, 200f + absorbDb, lateMix),
                ReverbDelay = Mathf.Clamp(slantMean * RoomScale / 343f, 0.005f, 0.1f),
            };
            float userReverb = Plugin.ReverbStrength.Value;
            // A strength of 0.5 gives −602. Zero gives −10000, which ApplyTo's clamps then hold at
            // the bottom of their range.
            float volumeDb = userReverb > 0.001f ? 2000f * Mathf.Log10(userReverb) : -10000f;
            next.Room += volumeDb;
            next.Reverb += volumeDb;
            next.Reflections += volumeDb;
            float enclosedStep = enclosed - Enclosure;
            // Counts as a crossing only when enclosure jumps by more than 0.12 and one side of the
            // jump is at or above 0.35, the same inside threshold the log uses.
            if (s_haveCurrent && Mathf.Abs(enclosedStep) > 0.12f)
                if (enclosed >= 0.35f || Enclosure >= 0.35f)
                    SpeedAmbientAtBoundary();
            // Bigger jumps follow faster; opening up again lets the old tail ring out.
            float stepWeight = 1f - Mathf.Exp(-Mathf.Abs(enclosedStep) / 0.16f);
            // stepWeight is 1 − e^(−|step|/0.16). A step of 0.16 gives 0.63 and no step gives 0, so
            // the blend stays at Smooth (0.35).
            float closeFade = Mathf.Lerp(Smooth, enclosedStep < 0f ? 0.88f : 0.7f, stepWeight);
            // Decay 1.5 s gives 1 − e^−0.4 ≈ 0.33.
            float roll = 1f - Mathf.Exp(-0.6f / Mathf.Max(0.1f, s_current.Decay));    // 0.6 s of tail
            // Opening up blends toward roll, so long tails let go slowly. Example: a step of −0.5
            // gives stepWeight 0.956, and with a decay of 2 s roll is 0.26 and blend ≈ 0.26.
            float blend = enclosedStep >= 0f ? closeFade : Mathf.Lerp(Smooth, roll, stepWeight);
            // The first measurement after Setup is taken as-is.
            s_current = s_haveCurrent ? Params.Lerp(s_current, next, blend) : next;
            s_haveCurrent = true;
            Enclosure = enclosed; Closed = closed;
            // Divides by all 21 roof rays, not just the covered ones.
            BuiltRoof = roofRays > 0 ? roofed / roofRays : 0f;
            if (roofWeight > 0f)
            {
                RoofGain = roofGain / roofWeight;
                RoofCutoff = Mathf.Exp(roofLogCut / roofWeight);
            }
            WallBed = walls > 0 ? Mathf.Sqrt(wallSum / walls) : 0f;
            // These follow closeFade in both directions. Without ground hits they drift toward
            // 0.5, 1 and 4.6.
            Critical = Mathf.Lerp(Critical, critical, closeFade);
            GroundSoftness = Mathf.Lerp(GroundSoftness, groundWeight > 0f ? groundSum / groundWeight : 0.5f, closeFade);
            GroundPorous = Mathf.Lerp(GroundPorous, groundWeight > 0f ? porous / groundWeight : 1f, closeFade);
            GroundReceiverHeight = Mathf.Lerp(GroundReceiverHeight, groundWeight > 0f ? heightSum / groundWeight : 4.6f, closeFade);
            s_path = slantMean; s_alpha = openAlpha; s_decay = decay;

            // Written only while room reverb is on and, after the first write, only when Differs
            // says the change is large enough.
            if (s_zone != null && Plugin.RoomReverb.Value && (!s_haveApplied || s_current.Differs(s_applied)))
            {
                s_current.ApplyTo(s_zone);
                s_applied = s_current;
                s_haveApplied = true;
            }

            // Downstream systems read the arrays just filled, so they must run after the passes
            // above.
            Portals.Find(s_from, Dirs, enclosed, slantMean);
            EnvironmentalField.Measure(Dirs, Picked, Hit);
            if (AudioMan.instance != null) Ambience.Update(AudioMan.instance, Closed);
            // Builds the text now. WriteLog prints it at the start of the next pass.
            if (Plugin.DebugLog.Value && Time.time >= s_nextLog)
            {
                s_nextLog = Time.time + 3f;
                s_logDue = true; s_logEnclosure = enclosed; s_logNearest = nearMean;
                s_logOpen = gapSum / Rays; s_logVolume = volume; s_logGaps = 0;
                for (int i = 0; i < Rays; i++) if (Opening[i] >= 0f) s_logGaps++;
                s_logNow = "[acoustics] now: " + (enclosed >= 0.35f ? "inside" : "outside") + " (closed in " + enclosed.ToString("P0")
                    + "), space " + (slantMean * RoomScale).ToString("F1") + " m heard (" + slantMean.ToString("F1") + " m built)"
                    + ", reverb " + decay.ToString("F2") + " s, " + (openAlpha < 0.05f ? "bright" : openAlpha < 0.12f ? "warm" : "soft")
                    + "; " + Ambience.Now();
            }
        }

        /// <summary>
        /// A downward ray from above sea level that missed, or hit below the water line, stops at
        /// the surface instead. From 5 m above with dir.y = −0.5 that is 10 m. Sea level falls back
        /// to 30 without a ZoneSystem.
        /// </summary>
        internal static bool Surface(Vector3 from, Vector3 dir, RaycastHit h, float max, out Vector3 point, out Vector3 normal, out float dist, out float alpha, out bool tree)
        {
            float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (dir.y < -0.01f && from.y > seaLevel && (h.colliderInstanceID == 0 || h.point.y < seaLevel))
            {
                float dw = (from.y - seaLevel) / -dir.y;
                if (dw <= max) { point = from + dir * dw; normal = Vector3.up; dist = dw; alpha = WaterAbsorb; tree = false; return true; }
            }
            var info = Solids.Of(h);
            // Without solid info the ray counts as a miss: full length and full absorption.
            if (info == null) { point = default; normal = Vector3.up; dist = max; alpha = 1f; tree = false; return false; }
            point = h.point; normal = h.normal; dist = h.distance; tree = info.Tree;
            // The solid's own value if it has one, else the ground class at the hit for terrain,
            // else GroundClass[3].
            alpha = info.Absorb >= 0f ? info.Absorb : (info.Hm != null ? GroundAt(info.Hm, h.point) : GroundClass[3]);
            return true;
        }

        private static float Eyring(float a)
        {
            // The clamp keeps the log finite. a = 0.99 gives 4.6, and a = 0 is raised to 0.001.
            return -Mathf.Log(1f - Mathf.Clamp(a, 0.001f, 0.99f));
        }

        private static float Furniture(Piece p, WearNTear wnt)
        {
            // Soft furnishings by comfort group or by name; everything else is hard trim.
            string name = wnt.gameObject.name.ToLowerInvariant();
            // A bed wins over the name checks below. The first match decides the result.
            if (p != null && p.m_comfortGroup == Piece.ComfortGroup.Bed) return 0.77f;
            if ((p != null && p.m_comfortGroup == Piece.ComfortGroup.Carpet) || Word(name, "rug") || Word(name, "hide") || Word(name, "fur") || Word(name, "pillow")) return 0.37f;
            if ((p != null && p.m_comfortGroup == Piece.ComfortGroup.Banner) || Word(name, "tapestry") || Word(name, "curtain") || Word(name, "cloth")) return 0.35f;
            return 0.10f;
        }

        // Whole-word match on an already-lower-case name,
        // so "rug" does not find in "drugglecrate" and "fur" does not find in "furnace".
        private static bool Word(string name, string word)
        {
            // Searching again from i + 1 finds later occurrences. In "drug rug" the match at 1
            // fails its left check and the match at 5 passes.
            for (int i = name.IndexOf(word, StringComparison.Ordinal); i >= 0; i = name.IndexOf(word, i + 1, StringComparison.Ordinal))
            {
                int end = i + word.Length;
                bool left = i == 0 || !char.IsLetter(name[i - 1]);
                // Plural as well as singular: "rugs" as well as "rug".
                bool right = end >= name.Length || !char.IsLetter(name[end])
                    || (name[end] == 's' && (end + 1 >= name.Length || !char.IsLetter(name[end + 1])));
                if (left && right) return true;
            }
            return false;
        }

        /// <summary>
        /// The paint mask is checked before the biome. The blue channel gives −1, which GroundAt
        /// maps to 0.03.
        /// </summary>
        private static int GroundClassAt(Heightmap hm, Vector3 p)
        {
            // What the ground actually is here: paint the player laid wins, otherwise the biome.
            if (hm.GetPaintMask() != null)
            {
                try
                {
                    Color c = hm.GetPaintMask(p);
                    if (c.b > 0.5f) return -1;
                    if (c.g > 0.5f) return 2;
                    if (c.r > 0.5f) return 4;
                }
                catch (Exception) { }                              // no readable mask here; use the biome
            }
            // Unlisted biomes fall back to class 3.
            switch (hm.GetBiome(p, 0.02f, false))
            {
                case Heightmap.Biome.Meadows:
                case Heightmap.Biome.Plains:
                    return 2;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.DeepNorth:
                    return 0;
                case Heightmap.Biome.Mistlands:
                case Heightmap.Biome.Swamp:
                    return 3;
                case Heightmap.Biome.AshLands:
                    return 5;
                case Heightmap.Biome.Ocean:
                    return 4;
                default:
                    return 3;
            }
        }

        private static float GroundAt(Heightmap hm, Vector3 p)
        {
            int cls = GroundClassAt(hm, p);
            return cls >= 0 ? GroundClass[cls] : 0.03f;
        }

        /// <summary>
        /// A non-structural piece uses Furniture, and a structural piece uses its material. Since
        /// every material case and the default return, ground and tree are only reached when there
        /// is no WearNTear. Ground returns −1, so Surface reads the value at the hit point.
        /// </summary>
        internal static float Absorption(Collider c, Piece p, WearNTear wnt, bool structural, bool ground, bool tree)
        {
            // Loose furnishing is a few soft patches in the middle of the room, not the whole wall.
            if (wnt != null && !structural) return Furniture(p, wnt);

            // Structural: the material sets the level.
            if (wnt != null) switch (wnt.m_materialType)
            {
                case WearNTear.MaterialType.Stone:
                case (WearNTear.MaterialType)5: return 0.03f;
                case WearNTear.MaterialType.Marble: return 0.01f;
                case WearNTear.MaterialType.Iron: return 0.08f;
                case (WearNTear.MaterialType)6: return 0.06f;
                case (WearNTear.MaterialType)7: return 0.013f;
                case WearNTear.MaterialType.HardWood:
                case (WearNTear.MaterialType)8: return 0.06f;
                default: return 0.1f;
            }

            if (ground) return -1f;     // depends on the spot, so the caller reads the biome
            if (tree) return 0.05f;
            return c.gameObject.layer == Solids.StaticSolid ? 0.03f : 0.15f;
        }

        /// <summary>
        /// Runs after every AudioMan.Update frame. It steps the per-frame acoustics systems and
        /// calls Run, which does the 0.2 s room passes.
        /// </summary>
        [HarmonyPatch(typeof(AudioMan), "Update")]
        private static class Tick
        {
            /// <summary>
            /// Last frame's switches, used to act once on each change.
            /// </summary>
            private static bool s_wasOn, s_wasHrtf, s_wasRoomReverb;

            private static void Postfix(AudioMan __instance)
            {
                // Timing and GC counts are only taken with the debug log on.
                long tickStart = Plugin.DebugLog.Value ? Stopwatch.GetTimestamp() : 0L;
                int gcBefore = tickStart != 0L ? GC.CollectionCount(0) : 0;
                Frame.Begin();
                bool on = Plugin.Enabled.Value;
                bool hrtf = on && Plugin.Hrtf.Value;
                bool roomReverb = on && Plugin.RoomReverb.Value;
                // Turning room reverb on makes the same frame's rescan due and forces a fresh
                // cast.
                if (roomReverb && !s_wasRoomReverb)
                {
                    s_nextScan = 0f;
                    Invalidate();
                }
                s_wasRoomReverb = roomReverb;
                if (s_wasHrtf && !hrtf)
                {
                    Directions.Flush();
                    AcousticFilter.ReleaseHrtf();
                }
                // Releases everything once on the frame the feature turns off. The block below
                // then keeps resetting while it stays off.
                if (s_wasOn && !on)
                {
                    PortalLoop.Clear();
                    Batch.Flush();
                    Starts.Flush();
                    AcousticFilter.ReleaseAll();
                    PlayerSounds.RestoreAll();
                    Ambience.RestorePlaced();
                    Underwater.Reset();
                    Follow.Clear();
                }
                s_wasOn = on;
                s_wasHrtf = hrtf;
                if (!on)
                {
                    Underwater.Reset();
                    Directions.Idle();
                }
                if (Plugin.Enabled.Value)
                {
                    AudioListener listener = __instance.GetActiveAudioListener();
                    // ReferenceEquals bypasses Unity's overloaded null test, so only a true null
                    // reference stops this block.
                    if (!ReferenceEquals(listener, null))
                    {
                        Transform ear = listener.transform;
                        // A new listener object starts over: rescan now and cast from scratch.
                        if (ear != s_listener)
                        {
                            s_listener = ear;
                            s_nextScan = 0f;
                            s_roomDirty = true;
                            s_haveCast = false;
                        }
                        long start = Cost.Start();
                        long rest = 0L;
                        Hearing.Update(ear);
                        Underwater.Update(Hearing.At, Time.deltaTime);
                        Starts.Step();
                        AcousticFilter.Strength = Mathf.Clamp01(Plugin.HrtfStrength.Value);
                        long mark = Cost.Start();
                        if (start != 0L) rest += mark - start;
                        Follow.Step();
                        PortalLoop.Step(Hearing.Camera);
                        Cost.Add(ref Cost.Follow, mark);
                        mark = Cost.Start();
                        Directions.Step(Hearing.Camera);
                        Cost.Add(ref Cost.Dirs, mark);
                        start = Cost.Start();
                        Ambience.Pan(__instance, ear, Time.deltaTime);
                        float now = Time.time;
                        GeometryEvents.Step(now);
                        OpenPanelArea.Step();
                        mark = Cost.Start();
                        if (start != 0L) rest += mark - start;
                        // Occlusion voices refresh every 0.2 s, and rechecks every 0.5 s.
                        if (now >= s_nextVoice)
                        {
                            s_nextVoice = now + Interval;
                            Occlusion.Voices(Hearing.At);
                        }
                        if (now >= s_nextRecheck)
                        {
                            s_nextRecheck = now + 0.5f;
                            Occlusion.Recheck(Hearing.At);
                        }
                        Cost.Add(ref Cost.Recheck, mark);
                        if (start != 0L) Cost.AddTicks(ref Cost.Rest, rest);
                        mark = Cost.Start();
                        Budget.Step(now);
                        Cost.Add(ref Cost.Budget, mark);
                        // Every 30 s, suspend any new vanilla zones and invalidate the room.
                        if (now >= s_nextScan)
                        {
                            s_nextScan = now + RescanEvery;
                            long scan = Plugin.DebugLog.Value ? Stopwatch.GetTimestamp() : 0L;
                            RemoveVanilla();
                            if (Plugin.Occlusion.Value || Plugin.RoomReverb.Value) Invalidate();
                            if (scan != 0L) Cost.Add(ref Cost.Scan, scan);
                        }
                    }
                }
                // Called on every frame even when the feature is off, because Run performs the
                // one-time Restore.
                Run(__instance);
                // Batch and Starts only step once a listener has been seen.
                if (Plugin.Enabled.Value && s_listener != null)
                {
                    long batch = Cost.Start();
                    Batch.Step(Hearing.At);
                    Starts.Schedule();
                    Cost.Add(ref Cost.Batch, batch);
                }
                Cost.AddTick(tickStart, gcBefore);
            }

            /// <summary>
            /// Each pass that finds the previous job finished measures it and then schedules the
            /// next cast. A job still running ends the pass early, and it is checked again one
            /// Interval later.
            /// </summary>
            private static void Run(AudioMan audioMan)
            {
                WriteLog();
                if (!Plugin.Enabled.Value || (!Plugin.RoomReverb.Value && !Plugin.Occlusion.Value))
                {
                    // Restore runs once per switch-off. Run's early returns below leave the flag
                    // false until then.
                    if (!s_restoreComplete) Restore();
                    return;
                }
                s_restoreComplete = false;
                float now = Time.time;
                if (now < s_next) return;
                s_next = now + Interval;
                // Ends the shortened ambient fade once its 3 s window is over.
                if (s_fastAmbientUntil > 0f && now >= s_fastAmbientUntil) RestoreAmbientFade();

                // A wet environment with its own ambient loop changes what the room should hear.
                EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
                bool wet = env != null && env.m_isWet && env.m_ambientLoop != null;
                if (wet != s_wet)
                {
                    s_wet = wet;
                    s_roomDirty = true;
                }
                AudioListener listener = audioMan.GetActiveAudioListener();
                if (listener == null) return;

                long rays = Cost.Start();
                if (s_pending)
                {
                    if (!s_job.IsCompleted) return;
                    s_job.Complete();
                    s_pending = false;
                    Cost.Add(ref Cost.Rays, rays);
                    long measure = Cost.Start();
                    Measure();
                    Cost.Add(ref Cost.Measure, measure);
                }
                // With only occlusion on, the zones are restored but the ray buffers are still
                // needed, because the cast and Measure keep running.
                if (!Plugin.RoomReverb.Value)
                {
                    RestoreZones();
                    EnsureArrays();
                }
                else Setup(listener.transform);

                Vector3 at = Hearing.At;
                // Standing still in an unchanged room needs no new cast, unless the debug log is
                // due: Measure writes it, so it would otherwise wait for a move or the rescan.
                if (s_haveCast && !s_roomDirty && (at - s_lastCastPosition).sqrMagnitude < 0.0324f
                        && !(Plugin.DebugLog.Value && now >= s_nextLog))
                {
                    RoomStats.Skipped++;
                    return;
                }
                s_lastCastPosition = at;
                s_haveCast = true;
                s_roomDirty = false;
                RoomStats.Scheduled++;
                s_from = at;
                QueryParameters query = RayJobs.Query(Mask);
                for (int i = 0; i < Rays; i++)
                {
                    s_cmds[i] = new RaycastCommand(at, Dirs[i], query, MaxDistance);
                    Occlusion.Lines(at, at + Dirs[i], out Vector3 side, out Vector3 up);
                    s_cmds[Rays + 2 * i] = new RaycastCommand(at + side, Dirs[i], query, MaxDistance);
                    s_cmds[Rays + 2 * i + 1] = new RaycastCommand(at + up, Dirs[i], query, MaxDistance);
                    if (UpIndex[i] >= 0)
                        s_cmds[3 * Rays + UpIndex[i]] = new RaycastCommand(at + Dirs[i] * MaxDistance, -Dirs[i], query, MaxDistance);
                }
                s_job = RayJobs.Submit(s_cmds, s_hits, 16, 1);
                // Results are read by Run on a later pass, after IsCompleted turns true.
                s_pending = true;
            }
        }
    }
}
