using HarmonyLib;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace ElmeLix
{
    // Moves the ocean ambience to where the sea actually is. Sixteen directions are
    // cast straight down at rings out to 110 metres. The nearest deep-sea hit in each
    // direction weighs in by its ring. The voice eases towards their average at the
    // water line, and is shaded by how open the listener is towards those directions.
    [HarmonyPatch(typeof(AudioMan), "UpdateOceanAmbiance")]
    internal static class Ocean
    {
        /// <summary>
        /// Reads the private ocean voice of AudioMan, whose position and filter are taken over
        /// below.
        /// </summary>
        private static readonly AccessTools.FieldRef<AudioMan, AudioSource> Source = AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_oceanAmbientSource");
        private const int Dirs = 16;
        /// <summary>
        /// Rays start this far above the water level and run twice as far down, so they reach 300 m
        /// below it.
        /// </summary>
        private const int Height = 300;
        private const float Interval = 1.0f;
        /// <summary>
        /// A hit must lie at least this far below the water level to count as sea, so wet shore
        /// just under the surface is ignored.
        /// </summary>
        private const float Wet = 0.3f;
        private const float Surf = 1.0f;
        /// <summary>
        /// Share of the remaining gap closed each frame: the voice crosses half the gap in about 14
        /// frames.
        /// </summary>
        private const float Follow = 0.05f;

        /// <summary>
        /// Sixteen directions times six rings gives 96 rays per cast.
        /// </summary>
        private static readonly float[] Radii = { 10f, 20f, 35f, 55f, 80f, 110f };

        private static NativeArray<RaycastCommand> s_cmds;
        private static NativeArray<RaycastHit> s_hits;
        private static JobHandle s_job;
        private static bool s_pending;
        private static bool s_have;
        private static float s_next;        // next time the shore is cast: one query at a time
        private static float s_nextCheck;   // next time the filter of the source is updated
        private static Vector3 s_lastCastPosition;
        private static bool s_everCast;
        /// <summary>
        /// Counts passes that cast nothing; Summary reports it and resets it.
        /// </summary>
        private static int s_skippedStationary;

        private static Vector3 s_from;
        private static Vector3 s_point;

        private static int s_mask;
        private static ZoneSystem s_zoneSystem;
        private static readonly Dictionary<Vector2s, bool> SeaZones = new Dictionary<Vector2s, bool>();

        // How evenly the sea surrounds the listener; widens the ocean voice.
        internal static float Around;
        // Per direction: where the sea was found and how much that direction weighs.
        private static readonly Vector3[] ShoreDir = new Vector3[Dirs];
        private static readonly float[] ShoreWeight = new float[Dirs];
        // Volume left when the sea is fully shut out.
        private const float Sheltered = 0.18f;
        /// <summary>
        /// Smoothed exposure; 1 means fully open, and it goes back to 1 whenever the voice is
        /// restored.
        /// </summary>
        private static float s_exposure = 1f;

        /// <summary>
        /// Forces a fresh cast and fresh zone depths on the next update, keeping the last sea point
        /// meanwhile.
        /// </summary>
        internal static void Invalidate()
        {
            s_everCast = false;
            s_next = 0f;
            SeaZones.Clear();
        }

        private static void Postfix(AudioMan __instance)
        {
            AudioSource src = Source(__instance);
            if (!Plugin.Enabled.Value || src == null)
            {
                // Runs every frame while disabled, so a pending job is finished and the state
                // stays clear.
                Shutdown();
                return;
            }

            AudioListener listener = __instance.GetActiveAudioListener();
            if (listener == null || ZoneSystem.instance == null)
                return;

            if (s_zoneSystem != ZoneSystem.instance)
            {
                // A new world: everything known in the old one is gone, and so is any reading
                // still coming back about it.
                if (s_pending)
                {
                    // The job writes into the shared hit array, so it must finish before its
                    // reading is dropped.
                    s_job.Complete();
                    s_pending = false;
                }
                s_zoneSystem = ZoneSystem.instance;
                SeaZones.Clear();
                s_have = false;
                s_everCast = false;
                s_next = 0f;
                // The filter from the old world is put back to plain.
                RestoreUnlocated(src);
            }

            if (s_pending && s_job.IsCompleted)
            {
                // Complete is still needed after IsCompleted before the hits may be read.
                s_job.Complete();
                s_pending = false;
                bool hadSea = s_have;
                Read();
                // The sea was lost on this reading, so the filter stops pretending it is placed.
                if (hadSea && !s_have)
                    RestoreUnlocated(src);
            }

            float now = Time.time;
            // Commands and hits are reused, so a new cast waits until the last one is read.
            if (!s_pending && now >= s_next)
            {
                // The deadline moves on even when nothing is cast, so the movement check runs once
                // a second.
                s_next = now + Interval;

                bool audible = src.isPlaying && src.volume > 0.001f;
                // A listener who moved no more than 1.5 m since the last cast keeps the old
                // reading.
                bool moved = !s_everCast
                    || (listener.transform.position - s_lastCastPosition).sqrMagnitude > 1.5f * 1.5f;

                if (audible && moved)
                {
                    Cast(listener.transform.position);
                    s_lastCastPosition = listener.transform.position;
                    s_everCast = true;
                }
                else
                {
                    s_skippedStationary++;
                }
            }

            // The filter of a heard voice is updated at most four times a second.
            if (s_have && now >= s_nextCheck && src.isPlaying && src.volume > 0.001f)
            {
                s_nextCheck = now + 0.25f;
                AcousticFilter f = AcousticFilter.For(src);
                f.Kind = AcousticFilter.Kinds.Ocean;
                f.Placed = true;
                f.Physical(Plugin.RealDistance.Value, true);
                bool hrtf = Plugin.Hrtf.Value;
                if (hrtf)
                    f.TakePanning(src.spread);
                f.Hrtf = hrtf;
                // Never narrower than the filter's own width; surrounding sea can only widen it.
                f.Width = Mathf.Max(f.BaseWidth, Around);

                Budget.Note(f,
                    (src.transform.position - listener.transform.position).magnitude);
                Shade(f, listener.transform.position, src.transform.position);
            }

            // The voice eases towards where the sea was last found.
            if (s_have)
                src.transform.position = Vector3.Lerp(src.transform.position,
                    s_point, Follow);
        }

        // Puts the ocean voice's filter back to plain once no sea is located.
        private static void RestoreUnlocated(AudioSource src)
        {
            if (src == null)
                return;
            AcousticFilter f = src.GetComponent<AcousticFilter>();
            if (f == null || f.Kind != AcousticFilter.Kinds.Ocean)
                return;
            f.Routed = false;
            f.RoutePoint = Vector3.zero;
            f.Width = f.BaseWidth;
            // Full volume and a 22000 cutoff, the same values Shade uses when there is nothing to
            // shade.
            f.Set(1f, 22000f, false);
            f.Physical(false, false);
            s_exposure = 1f;
        }

        // Muffles and reroutes the ocean voice by how exposed the listener is towards the
        // shore directions the last cast found.
        private static void Shade(AcousticFilter f, Vector3 listener, Vector3 sea)
        {
            // Shade is only called while a sea point is held, so the shore weights belong to the
            // current reading.
            Vector3 to = sea - listener;
            float dist = to.magnitude;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            // The sea straight overhead or at the listener: nothing to shade.
            if (dist < 0.1f || flat.sqrMagnitude < 0.0001f)
            {
                f.Set(1f, 22000f, false);
                f.Routed = false;
                return;
            }

            flat.Normalize();
            // Exposure towards each shore direction, weighted as the cast found them; towards
            // the voice itself when no direction was found.
            Vector3 pathTo = Vector3.zero;
            float exposure = 0f;
            float weight = 0f;
            for (int d = 0; d < Dirs; d++)
            {
                float w = ShoreWeight[d];
                if (w <= 0f)
                    continue;
                float px;
                Vector3 p;
                px = Room.Exposure(ShoreDir[d], out p);
                exposure += px * w;
                weight += w;
                // A direction with no path of its own pulls towards the shore itself; each pull
                // scales with how open and how weighty it is.
                pathTo += (p.sqrMagnitude > 1e-06f ? p : ShoreDir[d]) * (px * w);
            }

            if (weight > 1e-08f)
            {
                exposure /= weight;
                if (pathTo.sqrMagnitude > 1e-06f)
                    pathTo.Normalize();
            }
            else
            {
                // No weighted direction: exposure and path are measured towards the voice itself.
                exposure = Room.Exposure(flat, out pathTo);
            }
            // Halves the gap each update: from 1 towards 0 it reads 0.5, 0.25, 0.125.
            s_exposure = Mathf.Lerp(s_exposure, exposure, 0.5f);

            // The occlusion strength sets how far the shading goes.
            float occlusion = AcousticMath.OcclusionStrength;
            // Strengths above 1 shade no further than 1.
            float amount = Mathf.Min(1f, occlusion);
            // With amount 1, exposure 0 gives 0.18 and exposure 1 gives 1; with amount 0 the
            // volume stays 1.
            float volume = Mathf.Lerp(1f, Mathf.Lerp(Sheltered, 1f, s_exposure), amount);
            // The target cutoff runs from 551.7 Hz when shut in to 22000 when open, and amount
            // sets how far towards it.
            float cutoff = AcousticMath.LogLerp(22000f, Mathf.Lerp(551.7f, 22000f, s_exposure),
                amount);

            f.Set(volume, cutoff, false);
            // Routed only when some open path direction was found.
            f.Routed = pathTo.sqrMagnitude > 0f;
            // Heard from half way between the voice and the open path.
            f.RoutePoint = listener + Vector3.Slerp(to / dist,
                pathTo.sqrMagnitude > 0f ? pathTo : to / dist, 0.5f) * dist;
        }

        private static void Cast(Vector3 from)
        {
            // Room for one command per direction and ring.
            RayJobs.EnsureFixed(ref s_cmds, ref s_hits, Dirs * Radii.Length);
            // Zero means the mask has not been looked up yet.
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("terrain");

            s_from = from;
            QueryParameters qp = RayJobs.Query(s_mask);
            float top = ZoneSystem.instance.m_waterLevel + Height;

            int n = 0;
            for (int i = 0; i < Dirs; i++)
            {
                // Directions are 22.5 degrees apart.
                float a = i * 2f * Mathf.PI / Dirs;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                foreach (float r in Radii)
                {
                    Vector3 p = from + dir * r;
                    // Index is direction times ring count plus ring, the layout Read expects.
                    s_cmds[n++] = new RaycastCommand(
                        new Vector3(p.x, top, p.z), Vector3.down, qp, Height * 2f);
                }
            }

            s_job = RayJobs.Submit(s_cmds, s_hits, Dirs, 1);
            s_pending = true;
        }

        // Per direction, the nearest ring that lands on deep sea below the water line counts,
        // weighted by the inverse square of its ring; the voice goes to their weighted average.
        private static void Read()
        {
            // Matches the cast's water level only while the zone system exists.
            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 open = Vector3.zero;
            Vector3 contour = Vector3.zero;
            float away = 0f;
            float totalWeight = 0f;
            float bestContour = float.MaxValue;
            // Directions without a hit must weigh nothing; their stale ShoreDir entries are never
            // read at zero weight.
            for (int d = 0; d < Dirs; d++) ShoreWeight[d] = 0f;

            for (int i = 0; i < Dirs; i++)
            {
                for (int ring = 0; ring < Radii.Length; ring++)
                {
                    RaycastHit hit = s_hits[i * Radii.Length + ring];
                    // An instance ID of 0 means the ray hit nothing.
                    if (hit.colliderInstanceID == 0 || hit.point.y > waterY - Wet || !SeaZone(hit.point))
                        continue;

                    Vector3 d = new Vector3(hit.point.x - s_from.x, 0f, hit.point.z - s_from.z);
                    float dist = d.magnitude;
                    // A hit under the listener's feet gives that direction no weight at all.
                    if (dist < 0.01f)
                        break; // already standing at the waterline

                    // Ring 10 weighs 0.01 and ring 110 about 0.0000826, so the nearest ring counts
                    // 121 times the farthest.
                    float w = 1f / (Radii[ring] * Radii[ring]);
                    ShoreDir[i] = d / dist;
                    ShoreWeight[i] = w;
                    open += d / dist * w;
                    away += dist * w;
                    totalWeight += w;
                    if (dist < bestContour)
                    {
                        bestContour = dist;
                        contour = d / dist;
                    }
                    // Only the nearest ring in a direction counts.
                    break;
                }
            }

            s_have = totalWeight > 0f;
            if (!s_have)
                return;

            // 1 when all sea lies one way, near 0 when it rings the listener evenly; Around is the
            // rest.
            float overWater = open.magnitude / totalWeight;
            // Directions that cancel out fall back to the nearest single hit.
            Vector3 flatDir = open.sqrMagnitude > 1e-8f ? open.normalized : contour;
            // The voice sits at the weighted mean distance, not at the nearest hit.
            Vector3 near = s_from + flatDir * (away / totalWeight);
            s_point = new Vector3(near.x, waterY + Surf, near.z);
            Around = 1f - overWater;
        }

        // Whether a zone lies deep enough below the water level to count as ocean, kept per
        // zone; the table is dropped once it holds more than 4096 zones.
        private static bool SeaZone(Vector3 p)
        {
            ZoneSystem zs = ZoneSystem.instance;
            AudioMan am = AudioMan.instance;
            // Without the game systems, every deep enough hit counts as sea.
            if (zs == null || am == null)
                return true;
            Vector2s key = ZoneSystem.GetZone(p);
            bool result;
            if (SeaZones.TryGetValue(key, out result))
                return result;
            // The whole table is dropped rather than trimmed.
            if (SeaZones.Count > 4096) SeaZones.Clear();
            // Depth is taken at the zone's own position, so one answer serves every hit inside
            // that zone.
            result = zs.m_waterLevel - zs.GetGroundHeight(ZoneSystem.GetZonePos(key)) > am.m_oceanDepthTreshold;
            SeaZones[key] = result;
            return result;
        }

        internal static void Shutdown()
        {
            // The job must finish before state it could still write into is reset.
            if (s_pending)
            {
                s_job.Complete();
                s_pending = false;
            }
            s_have = false;
            s_everCast = false;
            s_next = 0f;
            s_nextCheck = 0f;
            s_zoneSystem = null;
            SeaZones.Clear();
            Around = 0f;
            s_exposure = 1f;
            for (int d = 0; d < Dirs; d++) ShoreWeight[d] = 0f;
        }

        internal static void Dispose()
        {
            Shutdown();
            // The native arrays are kept through Shutdown and freed only here.
            RayJobs.Dispose(ref s_cmds, ref s_hits);
        }

        internal static string Summary()
        {
            string s = s_have
                ? "sea heard from " + (s_point - s_from).magnitude.ToString("F0") + " m"
                : "no sea near";
            if (Plugin.DebugLog.Value)
                s += " (shore scans skipped " + s_skippedStationary + ")";
            s_skippedStationary = 0;
            return s;
        }
    }
}
