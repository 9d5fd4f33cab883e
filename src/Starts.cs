/*
 * Holds newly started world sounds silent while batched raycasts measure their path to the
 * listener, then starts them with the measured filtering and a distance delay. Hold and HoldAir
 * queue a request and mark the emitter, so the PlayEnd postfix stops it right after ZSFX starts
 * it. Schedule turns the whole queue into one raycast job, and Step reads that job once it is done
 * and then requeues or releases each request through Occlusion.Resume and Travel. Only one batch
 * runs at a time: s_pending blocks Schedule until Step has consumed the batch, and requests that
 * Step requeues wait for the next Schedule.
 */
using System.Collections.Generic;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace ElmeLix
{
    // --- The one place a world emitter measures its wall path. ------------
    //
    // A held sound is stopped as soon as ZSFX has started it, its wall path
    // is measured by batched raycasts, and it is played again once those
    // rays have answered.
    internal static class Starts
    {
        /// <summary>
        /// Each raycast command owns this many hit slots in s_hits, so the hit buffer is always
        /// sized as commands times 16.
        /// </summary>
        private const int MaxHits = 16;

        /// <summary>
        /// Cap, in seconds, on the travel delay in Travel; any source beyond 175 m (0.5 × 350) gets
        /// this same delay.
        /// </summary>
        private const float Most = 0.5f;

        /// <summary>
        /// Number of leading s_flight slots in the running batch; Step and Flush walk exactly this
        /// many, then reset it to zero.
        /// </summary>
        private static int s_flightCount;
        /// <summary>
        /// Command and hit buffers shared by every request in a batch; each request owns a run of
        /// commands starting at its First, and command k's hits start at k × MaxHits in s_hits.
        /// </summary>
        private static NativeArray<RaycastCommand> s_cmds;
        private static NativeArray<RaycastHit> s_hits;
        private static JobHandle s_job;
        /// <summary>
        /// Set from Submit until Step or Flush completes the job; while it is set Schedule returns
        /// at once, so the buffers are not rewritten while the job uses them.
        /// </summary>
        private static bool s_pending;
        /// <summary>
        /// Counters that Summary reports and clears.
        /// </summary>
        private static int s_geometryRetries;
        private static int s_motionRetries;
        private static int s_volumeRays;

        /// <summary>
        /// Requests waiting for the next Schedule; Hold, HoldAir and Step's retries all append
        /// here.
        /// </summary>
        private static readonly List<Req> Queue = new List<Req>(32);
        /// <summary>
        /// Requests of the running batch, at the same index they had in the queue; the array grows
        /// to a power of two when a batch is larger.
        /// </summary>
        private static Req[] s_flight = new Req[32];
        // A fixed block of 32 volume points per in-flight source.
        private static Vector3[] s_volumePoints = new Vector3[32 * 32];
        /// <summary>
        /// Scratch space for one post's hits in PlaceInOpenAir, reused for every post.
        /// </summary>
        private static readonly RaycastHit[] Down = new RaycastHit[MaxHits];

        internal static string Summary()
        {
            string result = "new-sound rechecks geometry " + s_geometryRetries +
                ", large movement " + s_motionRetries +
                ", initial volume rays " + s_volumeRays;
            // Reading the summary resets all three counters, so each report covers only the time
            // since the previous one.
            s_motionRetries = s_geometryRetries = s_volumeRays = 0;
            return result;
        }

        // A spatial world loop that is not a cue, voice, ambient, outside or
        // menu sound.
        private static bool IndependentWorldLoop(ZSFX z)
        {
            if (!Plugin.Enabled.Value || z == null || !z.IsLooping()) return false;
            AudioSource source = z.GetComponent<AudioSource>();
            // A spatialBlend below 0.5 counts as non-spatial, the same threshold that Travel and
            // RandomizeLoop use.
            if (source == null || source.spatialBlend < 0.5f) return false;
            AcousticFilter f = z.GetComponent<AcousticFilter>();
            // An emitter without AcousticFilter qualifies; with one, any of the six excluded flags
            // or kinds disqualifies it.
            return f == null || (!f.Cue && !f.Voice && !f.WorldRandomAmbient &&
                f.Kind != AcousticFilter.Kinds.Ambient &&
                f.Kind != AcousticFilter.Kinds.Outside &&
                f.Kind != AcousticFilter.Kinds.Menu);
        }

        private static void AllowWorldLoop(ZSFX z)
        {
            // Re-enables concurrency for qualifying loops; it is called after each ZSFX.Play and
            // after each concurrency update.
            if (IndependentWorldLoop(z)) z.ConcurrencyEnable();
        }

        // --- held one-shots ------------------------------------------------

        internal static void Hold(ZSFX z, AudioSource src, Vector3 to, bool aimed)
        {
            // Listener, target and emitter positions are captured now, so Step can tell whether
            // any of them moved while the rays were out.
            Queue.Add(new Req { Z = z, Src = src, Eye = Hearing.At, To = to,
                Origin = z.transform.position, Aimed = aimed, Asked = Time.time });
            // Marks this emitter so that the next PlayEnd postfix for it stops the source; there
            // is only one mark, so a second Hold before that Play replaces it.
            s_hold = z;
        }

        internal static void HoldAir(ZSFX z, AudioSource src)
        {
            Vector3 off = z.transform.position - Hearing.At;
            off.y = 0f;
            // Horizontal direction from listener to emitter, along which the air posts are
            // stepped; below 1 cm of horizontal offset it falls back to world forward.
            Vector3 away = off.sqrMagnitude > 0.0001f ? off.normalized : Vector3.forward;
            Queue.Add(new Req { Z = z, Src = src, To = z.transform.position,
                Origin = z.transform.position, Air = true, Away = away, Asked = Time.time });
            s_hold = z;
        }

        // Spatial world loops start at a random point of their clip, so
        // copies of one clip do not play in phase.
        private static void RandomizeLoop(ZSFX z, AudioSource src)
        {
            // Non-loops, non-spatial sources and clips under 0.75 s or 64 samples keep their
            // normal start.
            if (!Plugin.RandomLoopPhase.Value || !src.loop || src.spatialBlend < 0.5f ||
                src.clip == null || src.clip.length < 0.75f || src.clip.samples < 64) return;
            AcousticFilter f = z.GetComponent<AcousticFilter>();
            if (f != null && (f.Cue || f.Voice || f.WorldRandomAmbient ||
                f.Kind == AcousticFilter.Kinds.Ambient || f.Kind == AcousticFilter.Kinds.Outside ||
                f.Kind == AcousticFilter.Kinds.Menu)) return;
            // The int overload of Random.Range excludes its maximum, so the start sample always
            // lies inside the clip.
            src.timeSamples = Random.Range(0, src.clip.samples);
        }

        private static void Travel(ZSFX z, AudioSource src, float waited)
        {
            // A source destroyed or disabled while it was held is dropped without playing.
            if (src == null || !src.isActiveAndEnabled || z == null) return;
            Declick.Prepare(src); // the clip's clicks are repaired before it starts
            // Loops start at once.
            if (src.loop)
            {
                if (!src.isPlaying) src.Play();
                RandomizeLoop(z, src);
                return;
            }
            // Non-spatial sounds start at once.
            if (src.spatialBlend < 0.5f)
            {
                if (!src.isPlaying) src.Play();
                return;
            }
            AcousticFilter f = z.GetComponent<AcousticFilter>();
            // && binds before || and both bind before ?:, so the delay is zero for cue sounds or
            // when travel time is off. Otherwise it is distance over 350, capped at Most, minus
            // the time already waited: 105 m gives 0.3 s, and after a 0.1 s hold that leaves
            // PlayDelayed(0.2).
            float delay = f != null && f.Cue || !Plugin.TravelTime.Value ? 0f :
                Mathf.Min((z.transform.position - Hearing.At).magnitude / 350f, Most) - waited;
            // Delays under 1 ms, including negative ones when the hold outlasted the travel time,
            // play at once.
            if (delay < 0.001f)
            {
                if (!src.isPlaying) src.Play();
            }
            else
            {
                if (src.isPlaying) src.Stop();
                src.PlayDelayed(delay);
            }
        }

        // --- the decision ---------------------------------------------------

        private static void PlaceInOpenAir(Req r)
        {
            // Walks the same six posts Schedule cast, 4 m apart along Away from To, reading post
            // step's hits at command First + step; the highest hit of each post is taken as its
            // ground.
            Transform t = r.Z.transform;
            Vector3 at = r.To;
            Vector3 best = at;
            bool any = false;
            for (int step = 0; step < 6; step++, at += r.Away * 4f)
            {
                int first = r.First + step;
                int returned = RayJobs.ReadHits(s_hits, first, MaxHits, Down);
                float top = float.MinValue;
                int choice = -1;
                for (int i = 0; i < returned; i++)
                {
                    if (Down[i].point.y > top)
                    {
                        top = Down[i].point.y;
                        choice = i;
                    }
                }
                // A post whose ray hit nothing is skipped and leaves best unchanged.
                if (choice < 0) continue;
                // The post is placed 1 m above the higher of ground and sea level, so a source
                // over water stays above the surface; without a ZoneSystem only the ground counts.
                float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : top;
                best = new Vector3(at.x, Mathf.Max(top, sea) + 1f, at.z);
                any = true;
                Vector3 side = at - Hearing.At; side.y = 0f;
                // A post within 10 m of the listener horizontally (squared distance under 100)
                // whose top hit is a built solid is passed over, and the search moves 4 m further
                // out.
                if (side.sqrMagnitude < 100f && (Solids.Of(in Down[choice])?.Built ?? false)) continue;
                t.position = best;                      // nearest clear post
                return;
            }
            // Every post was over a build near the listener: keep the last
            // one found.
            if (any) t.position = best;
        }

        // --- reassembly -----------------------------------------------------

        private static ZSFX s_hold;

        // A held sound is stopped as soon as ZSFX has started it; its
        // release plays it later.
        [HarmonyPatch(typeof(ZSFX), "Play")]
        private static class PlayEnd
        {
            /// <summary>
            /// Runs after every ZSFX.Play, held or not.
            /// </summary>
            private static void Postfix(ZSFX __instance, AudioSource ___m_audioSource)
            {
                AudioSource src = ___m_audioSource;
                if (src == null) return;
                AllowWorldLoop(__instance);
                // The marked emitter is stopped and the mark is cleared; Step or Flush starts it
                // again later.
                if (ReferenceEquals(s_hold, __instance))
                {
                    s_hold = null;
                    src.Stop();                         // the release owns what it starts
                    return;
                }
                // Sounds that were not held still get the travel delay and loop phase, unless the
                // plugin is off or ZSFX did not start playback.
                if (!Plugin.Enabled.Value || !src.isPlaying) return;
                Travel(__instance, src, 0f);
            }
        }

        internal static void Step()
        {
            // Returns until the job reports completion, so calling it once per frame picks up a
            // batch as soon as it is ready without blocking.
            if (!s_pending || !s_job.IsCompleted) return;
            s_job.Complete();
            s_pending = false;
            float now = Time.time;
            for (int i = 0; i < s_flightCount; i++)
            {
                Req r = s_flight[i];
                // The slot's references are cleared while r keeps its own copy of the struct, so
                // the flight array holds no sounds after this pass.
                s_flight[i].Z = null;               // drop the pool slot when done
                s_flight[i].Src = null;
                if (r.Z == null || r.Src == null) continue;
                Vector3 pos = r.Z.transform.position;
                // A retry works from the emitter's current position.
                bool largeMove = !r.Air && (r.Eye - Hearing.At).sqrMagnitude > 0.0625f;
                // Only checked when the world generation has advanced since Schedule; air requests
                // pass their target for both points given to ChangedNear.
                bool geometryChanged = r.Generation != Occlusion.WorldGen &&
                    Occlusion.ChangedNear(r.Generation, r.Air ? r.To : r.Eye, r.To, 6.1f);
                bool moved = !r.Air && (r.Origin - pos).sqrMagnitude > 0.0625f;
                // Geometry changes always retry; listener or emitter movement retries only while
                // MoveRetries is below 1, so a request still plays after at most one retry for
                // movement.
                if (geometryChanged || (largeMove || moved) && r.MoveRetries < 1)
                {
                    if (geometryChanged) s_geometryRetries++;
                    else { s_motionRetries++; r.MoveRetries++; }
                    r.Eye = Hearing.At; r.Origin = pos;
                    // Aimed requests keep their chosen target; the rest re-aim at the emitter's
                    // current position.
                    if (!r.Aimed) r.To = pos;
                    // r is a local copy, so its updated fields reach the queue only through this
                    // Add.
                    Queue.Add(r);
                    continue;
                }
                if (r.Air)
                {
                    PlaceInOpenAir(r);
                    // With occlusion off, the placed sound starts unfiltered at once.
                    if (!Plugin.Occlusion.Value)
                    {
                        Occlusion.Resume(r.Z, r.Src, 0f, Occlusion.Block.Clear);
                        Travel(r.Z, r.Src, now - r.Asked);
                        continue;
                    }
                    // Recheck the moved source through the ordinary path.
                    r.Air = false;
                    r.Origin = r.To = r.Z.transform.position;
                    r.Eye = Hearing.At;
                    Queue.Add(r);                               // then run again
                    continue;
                }
                AcousticFilter af = r.Z.GetComponent<AcousticFilter>();
                // The emitter's own shape root is set on Occlusion for the ray readings and
                // cleared again before Resume.
                Occlusion.Own = af != null && af.ShapeRoot != null ? af.ShapeRoot.root : null;
                Occlusion.Block block = Occlusion.Block.Clear;
                // Reads the three direct rays at commands First to First + 2 into gain, cutoff,
                // coverage and the first blocker.
                float occ = Batch.DirectWalls(s_cmds, s_hits, r.First, r.To, ref block, out float gain,
                    out float cutoff, out float coverage);
                if (r.VolumeN > 0)
                {
                    // Volume samples are averaged as energy: squared gains and high-band energies
                    // are summed over the direct reading and every sample, then decoded back into
                    // one gain and cutoff.
                    float summed = gain * gain;
                    float energy = SpectralPaths.HighEnergy(gain, cutoff);
                    float weightedCoverage = coverage;
                    float occSum = occ;
                    for (int v = 0; v < r.VolumeN; v++)
                    {
                        Occlusion.Block sample = Occlusion.Block.Clear;
                        float sampleOcc = Batch.VolumeRay(s_cmds, s_hits, r.First + 3 + v,
                            s_volumePoints[i * 32 + v], ref sample, out float sampleGain, out float sampleCutoff);
                        summed += sampleGain * sampleGain;
                        energy += SpectralPaths.HighEnergy(sampleGain, sampleCutoff);
                        // A sample counts fully toward coverage if anything at all attenuated it,
                        // while the direct reading adds its own fractional coverage.
                        weightedCoverage += sample.Walls > 0 || sample.Terrain || sample.Soft > 0f ||
                            sample.Through < 1f || sample.BendGain < 1f ? 1f : 0f;
                        occSum += sampleOcc;
                        // The blocker of the direct rays is kept unless it has no wall; otherwise
                        // a later sample can only fill in a missing first box.
                        if (!block.HasWall && sample.HasWall) block = sample;
                        else if (block.FirstBox == null && sample.FirstBox != null) block.FirstBox = sample.FirstBox;
                    }
                    // With three samples there are four readings, so each weighs 1/4.
                    float inverse = 1f / (r.VolumeN + 1f);
                    SpectralPaths.Decode(summed * inverse, energy * inverse,
                        out gain, out cutoff);
                    coverage = weightedCoverage * inverse;
                    occ = occSum * inverse;
                }
                Occlusion.Own = null;
                if (af != null) af.LastVolumeSamples = r.VolumeN;
                Occlusion.Resume(r.Z, r.Src, occ, block, gain, cutoff, coverage);
                // One thin box with no terrain or soft blocker is evaluated analytically, and a
                // successful result overrides what was just passed to Resume.
                if (block.Walls <= 1 && !block.Terrain && block.Soft <= 0f &&
                    block.FirstBox != null)
                {
                    af = r.Z.GetComponent<AcousticFilter>();
                    if (af != null)
                    {
                        AnalyticOcclusion.Bind(af, block.FirstBox.C as BoxCollider, block.FirstBox, r.To);
                        if (AnalyticOcclusion.Evaluate(af, r.Eye, r.To,
                            out float aGain, out float aCutoff, out float aCoverage))
                        {
                            af.AnalyticActive = true;
                            af.AnalyticIndirectGain = 0f;
                            af.LastCoverage = aCoverage;
                            af.LastOcc = aCoverage;
                            af.AcousticPath = "start/analytic-box";
                            float bendShare = Mathf.Clamp01(af.AnalyticBendShare);
                            af.Routed = bendShare > 0.001f;
                            // The route point lies bendShare of the way from the target to the
                            // box's edge point.
                            af.RoutePoint = Vector3.Lerp(r.To, af.AnalyticEdgePoint, bendShare);
                            // The analytic result still takes the source's underwater muffling.
                            Underwater.Apply(ref aGain, ref aCutoff, af.UnderAmount);
                            af.Set(aGain, aCutoff, true);
                        }
                    }
                }
                // The time waited since the request is taken off the travel delay.
                Travel(r.Z, r.Src, now - r.Asked);
            }
            // Every slot has been handled, so the batch is finished even when some of its requests
            // were requeued.
            s_flightCount = 0;
        }

        // --- generic ZSFX onsets ------------------------------------------

        internal static void Schedule()
        {
            if (s_pending || Queue.Count == 0) return;
            int n = Queue.Count;
            int cmds = 0;
            for (int i = 0; i < n; i++)
            {
                Req r = Queue[i];
                AcousticFilter f = !r.Air && r.Z != null ? r.Z.GetComponent<AcousticFilter>() : null;
                // Volume ray counts are fixed in a first pass because the buffer size depends on
                // them; air requests, and any request while occlusion is off, take none.
                r.VolumeN = !r.Air && Plugin.Occlusion.Value ? SourceVolume.Count(f, r.Eye, r.To, Plugin.VolumetricRays.Value) : 0;
                // Six posts for an air request, otherwise three direct rays plus the volume rays;
                // two ordinary requests with 4 volume rays each need 14 commands.
                cmds += (r.Air ? 6 : 3) + r.VolumeN;
                Queue[i] = r;
            }
            RayJobs.Ensure(ref s_cmds, ref s_hits, cmds, MaxHits);
            if (s_flight.Length < n)
            {
                // For example, 40 requests grow the flight array to 64 slots and the volume points
                // to 64 × 32.
                int size = Mathf.NextPowerOfTwo(n);
                System.Array.Resize(ref s_flight, size);
                System.Array.Resize(ref s_volumePoints, size * 32);
            }
            QueryParameters q = RayJobs.Query(Room.Mask);
            int c = 0;
            for (int i = 0; i < n; i++)
            {
                Req r = Queue[i];
                // Offset of this request's first command; Step and PlaceInOpenAir read its hits
                // from there.
                r.First = c;
                // World generation at cast time, which Step compares to detect geometry changes.
                r.Generation = Occlusion.WorldGen;
                if (r.Air)
                {
                    // Six posts 4 m apart along Away, each cast 300 m straight down from 150 m
                    // above the target height; a target at y 10 gives rays from y 160 down to y
                    // -140.
                    Vector3 at = r.To;
                    // The highest hit of each post is the answer; compare
                    // all hits in the region.
                    for (int step = 0; step < 6; step++, at += r.Away * 4f)
                        s_cmds[c++] = new RaycastCommand(new Vector3(at.x, at.y + 150f, at.z),
                            Vector3.down, q, 300f);
                }
                else
                {
                    Cast3(r.Eye, r.To, q, ref c);
                    AcousticFilter f = r.VolumeN > 0 && r.Z != null ? r.Z.GetComponent<AcousticFilter>() : null;
                    SourceVolume.Projection shape = r.VolumeN > 0 ?
                        SourceVolume.Project(f, r.Eye, r.To) : default(SourceVolume.Projection);
                    s_volumeRays += r.VolumeN;
                    for (int v = 0; v < r.VolumeN; v++)
                    {
                        Vector3 sample = SourceVolume.Point(in shape, r.To, v, r.VolumeN);
                        // Sample points are stored so that Step can rate each volume ray against
                        // the point it was aimed at.
                        s_volumePoints[i * 32 + v] = sample;
                        s_cmds[c++] = Batch.Cast(r.Eye, sample, q);
                    }
                }
                // Flight slot i matches queue index i, which also picks its block of volume
                // points.
                s_flight[i] = r;
            }
            s_flightCount = n;
            // Clearing here keeps Step's retries out of this batch; they go into the next one.
            Queue.Clear();
            // Only the used part of the buffers is submitted, with MaxHits hit slots per command.
            s_job = RayJobs.Submit(s_cmds.GetSubArray(0, c),
                s_hits.GetSubArray(0, c * MaxHits), 4, MaxHits);
            s_pending = true;
        }

        private static void Cast3(Vector3 from, Vector3 to, QueryParameters q, ref int c)
        {
            RayJobs.Cast3(s_cmds, from, to, q, ref c);
        }

        [HarmonyPatch(typeof(AudioMan), "UpdateLoopingConcurrency")]
        private static class KeepWorldLoopsAudible
        {
            private static void Postfix(List<ZSFX> ___m_loopingSfx)
            {
                // Runs after every cull: a loop culled and not re-allowed at once stays muted.
                if (!Plugin.Enabled.Value || ___m_loopingSfx == null) return;
                foreach (ZSFX z in ___m_loopingSfx) AllowWorldLoop(z);
            }
        }

        // Flushed on scene unload: held sounds are released rather than
        // dropped.
        internal static void Flush()
        {
            // The pending job has to finish before its slots are read or cleared.
            if (s_pending) { s_job.Complete(); s_pending = false; }
            for (int i = 0; i < s_flightCount; i++)
            {
                Req fr = s_flight[i];
                // Held sources are started plainly, with no occlusion and no travel delay, so
                // nothing stays silent across the unload.
                if (fr.Src != null && fr.Src.isActiveAndEnabled && !fr.Src.isPlaying)
                    fr.Src.Play();                              // release the hold
                s_flight[i].Z = null;
                s_flight[i].Src = null;
            }
            foreach (Req r in Queue)
                if (r.Src != null && r.Src.isActiveAndEnabled && !r.Src.isPlaying)
                    r.Src.Play();                               // release the hold
            s_flightCount = 0;
            Queue.Clear();
            // Clears a mark whose Play never came.
            s_hold = null;
        }

        internal static void Shutdown()
        {
            Flush();
            // Flush runs first, so the job is complete before its buffers are disposed.
            RayJobs.Dispose(ref s_cmds, ref s_hits);
        }

        /// <summary>
        /// One held sound's request; as a value type, any copy taken from the queue or the flight
        /// array must be stored back for its changes to count.
        /// </summary>
        private struct Req
        {
            internal ZSFX Z;
            internal AudioSource Src;
            /// <summary>
            /// Listener position when the request was made or last retried.
            /// </summary>
            internal Vector3 Eye;
            internal Vector3 To;
            /// <summary>
            /// Emitter position at the same moment, compared with its current position in Step.
            /// </summary>
            internal Vector3 Origin;
            internal bool Air;
            internal bool Aimed;
            internal Vector3 Away;
            /// <summary>
            /// Time of the request, used to shorten the travel delay by the time spent waiting.
            /// </summary>
            internal float Asked;
            internal int First;
            internal int Generation;
            /// <summary>
            /// Retries caused by movement so far, capped at one.
            /// </summary>
            internal int MoveRetries;
            internal int VolumeN;
        }
    }
}
