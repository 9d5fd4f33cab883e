/*
 * Batches occlusion checks for playing sounds into one Unity ray-cast job and turns the hits into
 * each sound's gain, cutoff and perceived direction. Enqueue and GeometryChanged add requests to
 * Queue. Each call to Step waits for the running job and lets Apply consume its results, possibly
 * across several frames. Only then does Tidy rank new requests, and Step lays out their commands
 * in s_cmds and submits the next job. Corner probes found on walls run as separate requests, and
 * their results fill per-sound corner records that later checks route sound around. Flush and
 * Shutdown complete any pending job before dropping state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace ElmeLix
{
    // Collects new occluded sounds for one ray-cast job per frame.
    internal static class Batch
    {
        /// <summary>
        /// One pending check. Ordinary requests carry the target position and flags. Probe requests
        /// (Probe true) carry a wall point At, normal N, direction index Dir, candidate count K,
        /// record Slot and Version. Step fills Routes, EdgeN, VolumeN and the portals P0 to P3, and
        /// Apply reads them back. First is the index of the request's first command in s_cmds, and
        /// Gen is the world generation when the request was put in flight.
        /// </summary>
        struct Req
        { internal AcousticFilter F; internal Vector3 To, Listener; internal bool Under, Reverb, Corners; internal bool Probe, Started, Waiting;
            internal int Slot, Dir, K, Version, Gen; internal Vector3 At, N; internal int First; internal int Routes, EdgeN, VolumeN;
            internal Portals.Portal P0, P1, P2, P3; }

        /// <summary>
        /// Requests waiting for the next Step. Enqueue, ReadProbe and Apply fill it, and each Step
        /// replaces it with the deferred Later list.
        /// </summary>
        static readonly List<Req> Queue = new List<Req>(64);
        /// <summary>
        /// Requests in the current job, by flight index. s_edges and s_volumePoints hold 8 and 32
        /// entries per flight index and are resized together by EnsureFlight.
        /// </summary>
        static Req[] s_flight = new Req[64];
        static Vector3[] s_edges = new Vector3[512];
        static Vector3[] s_volumePoints = new Vector3[2048];
        /// <summary>
        /// Listener-to-opening targets for the first portals, with their gains and cutoffs. Apply
        /// computes them once per job and every sound in that job shares them; the four entries
        /// match the cap on routes per sound.
        /// </summary>
        static readonly Vector3[] s_entrancePoints = new Vector3[4];
        static readonly float[] s_entranceGain = new float[4], s_entranceCutoff = new float[4];
        /// <summary>
        /// Requests deferred past this Step: those over the frame budget, those over the probe
        /// budget, and probes started during it.
        /// </summary>
        static readonly List<Req> Later = new List<Req>(16);
        // De-duplicates requests for the same sound in one frame without allocation.
        static readonly HashSet<AcousticFilter> Seen = new HashSet<AcousticFilter>();
        /// <summary>
        /// Parallel sort buffers for Tidy: the priority keys and the Queue index each key belongs
        /// to. When too small they grow to twice the queue size.
        /// </summary>
        static double[] s_keys = new double[64]; static int[] s_order = new int[64];
        /// <summary>
        /// Number of requests in flight and how many of them Apply has consumed; a non-zero
        /// s_applied lets Apply resume in a later frame.
        /// </summary>
        static int s_flightCount, s_applied;
        /// <summary>
        /// Command and hit buffers for the job. The hit buffer holds MaxHits slots per command, and
        /// s_pending stays true from submit until the job is completed.
        /// </summary>
        static NativeArray<RaycastCommand> s_cmds;
        static NativeArray<RaycastHit> s_hits;
        static JobHandle s_job;
        static bool s_pending;
        const int MaxHits = 16;
        /// <summary>
        /// Scratch copy of one command's hits, used by Ray.
        /// </summary>
        static readonly RaycastHit[] Line = new RaycastHit[MaxHits];

        /// <summary>
        /// Counters that Summary reports and zeroes.
        /// </summary>
        static int s_entranceCount, s_entranceRays, s_entranceObstructed, s_direct, s_openings, s_cornerRays, s_volumeRays;
        static int s_clear, s_blocked, s_portalWins, s_cornerWins, s_noPath, s_silentRaysSkipped;
        /// <summary>
        /// Rays allowed for corner probes per Step, counting two rays per candidate point.
        /// </summary>
        const int ProbeBudget = 1024;
        static int s_discardedStaleJobs;
        /// <summary>
        /// Builds a one-line report of the counters and zeroes them, so each report covers only the
        /// interval since the previous call.
        /// </summary>
        internal static string Summary()
        {
            string s = "paths rays direct " + s_direct.ToString() +
                ", source-volume " + s_volumeRays.ToString() +
                ", openings " + s_openings.ToString() + ", corners " + s_cornerRays.ToString() +
                ", listener->opening " + s_entranceRays.ToString() +
                "; checks clear " + s_clear.ToString() +
                ", blocked " + s_blocked.ToString() +
                ", obstructed opening legs " + s_entranceObstructed.ToString() +
                ", stale geometry results retried " + s_discardedStaleJobs.ToString() +
                ", chosen opening " + s_portalWins.ToString() +
                ", corner " + s_cornerWins.ToString() +
                ", through walls " + s_noPath.ToString() +
                ", inaudible sound checks skipped " + s_silentRaysSkipped.ToString();
            s_direct = s_openings = s_cornerRays = s_volumeRays = s_entranceRays = s_entranceObstructed = s_discardedStaleJobs = 0;
            s_clear = s_blocked = s_portalWins = s_cornerWins = s_noPath = s_silentRaysSkipped = 0;
            return s;
        }

        /// <summary>
        /// Re-queues playing sounds whose paths pass within 6.1 units of a geometry change. When
        /// everywhere is set it re-queues every eligible sound and first clears the shared corner
        /// edges.
        /// </summary>
        internal static void GeometryChanged(Vector3 changed, bool everywhere)
        {
            if (everywhere) SharedEdges.Clear();
            // With muffling off, Enqueue clears the sounds instead of measuring them.
            if (!Plugin.Enabled.Value) return;
            Vector3 listener = Hearing.At;
            foreach (AcousticFilter f in AcousticFilter.Live)
            {
                // Skips paused, unplaced, inactive and cue sounds, voices while voice chat is off,
                // and the ocean, ambient and outside kinds.
                if (f == null || f.Source == null || !f.Source.isPlaying || !f.Placed || !f.Active || f.Cue) continue;
                if (f.Voice && !Plugin.VoiceChatOn.Value) continue;
                if (f.Kind == AcousticFilter.Kinds.Ocean || f.Kind == AcousticFilter.Kinds.Ambient ||
                    f.Kind == AcousticFilter.Kinds.Outside) continue;
                Vector3 p = f.transform.position;
                if (!everywhere)
                {
                    // For a local change, a sound counts as affected when the change is near the
                    // listener-to-source line or near either leg of its current route. For a
                    // source close to a wall, a change near either leg through any opening also
                    // counts.
                    float radius = 6.1f;
                    bool near = Occlusion.NearLine(changed, listener, p, radius);
                    if (!near && f.Routed)
                        near = Occlusion.NearLine(changed, listener, f.RoutePoint, radius) ||
                            Occlusion.NearLine(changed, f.RoutePoint, p, radius);
                    if (!near && f.Walls.Near)
                        foreach (Portals.Portal door in Portals.List)
                            if (Occlusion.NearLine(changed, listener, door.Point, radius) ||
                                Occlusion.NearLine(changed, door.Point, p, radius)) { near = true; break; }
                    if (!near) continue;
                }
                // Marks the request so that Tidy sorts it into the first band, ahead of probes and
                // ordinary checks.
                f.FastGeometryResponse = true;
                Enqueue(f, p, Underwater.Muffles(p, f.transform), Plugin.RoomReverb.Value && !f.Source.bypassReverbZones);
            }
        }

        /// <summary>
        /// Records where and when the sound was checked. It then either resolves the sound at once
        /// without rays or adds a request to Queue for the next Step.
        /// </summary>
        internal static void Enqueue(AcousticFilter f, Vector3 to, bool under, bool reverb)
        {
            if (f == null) return;
            f.CheckedFrom = Hearing.At; f.CheckedAt = to; f.CheckedTime = Time.time;
            // An interacted sound is measured from the point Touch.Now reports instead of the
            // given position, while CheckedAt keeps the given one.
            if (f.Interacted && f.Touch.Now(out Vector3 checkAt)) to = checkAt;
            f.CheckedGen = Occlusion.WorldGen;
            // Other and Bow sounds whose budget opening is below 0.001 are not traced while no
            // filter is globally active. They return without changing the filter and are only
            // counted.
            if (f.Kind == AcousticFilter.Kinds.Other || f.Kind == AcousticFilter.Kinds.Bow)
                if (f.Placed && Budget.Open(f) < 1.0e-3f && !AcousticFilter.GlobalActive)
                {
                    s_silentRaysSkipped++;
                    return;
                }
            // When Occlusion.Mine returns true, the sound gets only the underwater gain: cutoff
            // 22000, no route and no measured occlusion.
            if (Occlusion.Mine(f.transform, f))
            {
                f.EdgeModelValid = false;
                f.UnderAmount = Underwater.SourceAmount(to, f.transform);
                f.Set(Mathf.Lerp(1f, Underwater.Gain, f.UnderAmount), 22000f, false);
                f.LastOcc = 0f; f.Routed = false; f.RouteSpread = 0f; return;
            }
            // With occlusion off the result is the same, and every corner record is invalidated so
            // its edges must be measured again.
            if (!Plugin.Occlusion.Value)
            {
                f.EdgeModelValid = false;
                f.UnderAmount = Underwater.SourceAmount(to, f.transform);
                f.Set(Mathf.Lerp(1f, Underwater.Gain, f.UnderAmount), 22000f, false);
                f.LastOcc = 0f;
                if (f.Records != null) foreach (Corners.Record r in f.Records) r.Valid = false;
                f.Routed = false; f.RouteSpread = 0f; return;
            }
            // Corner routing is requested when the analytic model found an opening, or when no
            // analytic model is active and the last measurement saw a near or far wall.
            Queue.Add(new Req { F = f, To = to, Under = under, Reverb = reverb,
                Corners = f.AnalyticHasPortal || (!f.AnalyticActive && (f.Walls.Near || f.Walls.Far)) });
        }

        /// <summary>
        /// Ranks Queue into s_order and returns how many entries survive. The walk runs from the
        /// newest request backwards, so the latest request for a sound wins and older duplicates
        /// are dropped. Probes are exempt from this de-duplication, but a probe is dropped when its
        /// record slot was reused or invalidated.
        /// </summary>
        static int Tidy()
        {
            Seen.Clear(); int n = 0; int frame = Time.frameCount;
            // Most important source first. The budget trims the tail instead of arbitrary voices.
            if (s_keys.Length < Queue.Count) { s_keys = new double[Queue.Count * 2]; s_order = new int[Queue.Count * 2]; }
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                Req r = Queue[i]; AcousticFilter f = r.F;
                if (f is null || !f.Alive) continue;
                if (!r.Probe && !Seen.Add(f)) continue;
                // If the source changed slots during its own trace, the stale probe cannot repair the aperture.
                if (r.Probe && (f.Records == null || r.Slot < 0 || r.Slot >= f.Records.Length ||
                        f.Records[r.Slot].Version != r.Version || !f.Records[r.Slot].Valid)) continue;
                // Lower keys go first: fast geometry responses in band 0, probes at 1e15 and
                // ordinary checks at 2e15. Within a band a larger budget opening wins, then the
                // nearer sound. Example: opening 0.5 at distance 10 gives 2e15 - 500000 + 10,
                // which ranks ahead of opening 0.2 at distance 3, 2e15 - 200000 + 3.
                s_keys[n] = (f.FastGeometryResponse ? 0.0 : r.Probe ? 1.0e15 : 2.0e15) - Budget.Open(f, frame) * 1.0e6 + f.LastDist;
                s_order[n] = i; n++;
            }
            // Sorts the keys and carries the queue indices along with them.
            Array.Sort(s_keys, s_order, 0, n);
            return n;
        }

        /// <summary>
        /// Drives the batch. While a job runs it returns at once. After the job finishes, Apply
        /// consumes its results, and only then are new requests ranked, laid out as commands and
        /// submitted, because s_flight and the buffers are reused.
        /// </summary>
        internal static void Step(Vector3 listener)
        {
            if (s_pending)
            {
                if (!s_job.IsCompleted) return;
                s_job.Complete(); s_pending = false; s_applied = 0;
            }
            // If Apply ran out of frame time it has saved its index. Returning here keeps the old
            // flight intact until Apply finishes it.
            if (s_flightCount > 0 && !Apply()) return;
            if (Queue.Count == 0) return;
            // Each sound may test up to four openings, taken from the start of Portals.List.
            int candidates = Tidy(); int termsPerSound = Mathf.Min(4, Portals.List.Count);
            int rays = 0, flying = 0, probeLeft = ProbeBudget;
            for (int i = 0; i < candidates; i++)
            {
                // Once something is in flight and the frame is over budget, every remaining
                // candidate moves to Later in rank order, so the first candidate is taken
                // regardless of the budget.
                if (flying > 0 && Frame.Over)
                {
                    for (; i < candidates; i++) Later.Add(Queue[s_order[i]]);
                    break;
                }
                Req r = Queue[s_order[i]];
                if (r.Probe)
                {
                    // A probe costs two rays per candidate point. It is deferred only when it
                    // exceeds what is left and some budget is already spent, so one oversized
                    // probe still runs. Example: with K = 300 the first probe costs 600 and leaves
                    // 424, and a second of the same size waits.
                    int probeCost = 2 * r.K;
                    if (probeCost > probeLeft && probeLeft < ProbeBudget) { Later.Add(r); continue; }
                    probeLeft -= probeCost; add_flight(ref flying, r); rays += probeCost; continue;
                }
                // Routes and edges are computed fresh, so a request put back from Later starts
                // clean.
                r.Routes = r.Corners ? termsPerSound : 0; r.EdgeN = 0;
                // Volume sample rays are skipped when an analytic wall from the current world
                // generation is active for the sound.
                bool analyticRay = r.F != null && r.F.AnalyticActive && r.F.AnalyticWall != null &&
                    r.F.AnalyticWorldGen == Occlusion.WorldGen;
                r.VolumeN = !analyticRay && r.F != null && Plugin.Enabled.Value && Plugin.Occlusion.Value
                    ? SourceVolume.Count(r.F, listener, r.To, Plugin.VolumetricRays.Value) : 0;
                // The request takes flight index flying once add_flight runs, so its edges are
                // written at that index with a stride of 8.
                int myIndex = flying;
                if (r.Corners && r.F != null && !r.F.AnalyticActive)
                {
                    AcousticFilter f = r.F;
                    // Each sound has two corner record slots, one for the near wall and one for
                    // the far wall, created on first use.
                    if (f.Records == null) { f.Records = new Corners.Record[2]; for (int s = 0; s < 2; s++) f.Records[s] = new Corners.Record(); }
                    Corners.Walls w = f.Walls;
                    // Match returns the slot that already describes that wall, or -1.
                    int near = w.Near ? Corners.Match(f.Records, w.NearAt, w.NearN) : -1;
                    int far = w.Far ? Corners.Match(f.Records, w.FarAt, w.FarN) : -1;
                    if (w.Near && near < 0)
                    {
                        // An unmatched wall takes the slot the other wall does not use. With both
                        // walls unmatched, the near wall gets slot 0 and the far wall slot 1.
                        near = far == 0 ? 1 : 0;
                        int k = Corners.Probes(listener, w.NearAt, r.To, w.NearGain);
                        // Edges that another sound already published for the same wall and span
                        // are copied. Otherwise probes are queued into Later for the next job, and
                        // this check goes ahead without edges from that slot.
                        if (!SharedEdges.TryCopy(f.Records[near], w.NearAt, w.NearN, k*Corners.Spacing))
                            { StartProbes(f, r, near, w.NearAt, w.NearN, k); r.Started = true; }
                    }
                    if (w.Far && far < 0)
                    {
                        far = near == 0 ? 1 : 0;
                        int k = Corners.Probes(listener, w.FarAt, r.To, w.FarGain);
                        if (!SharedEdges.TryCopy(f.Records[far], w.FarAt, w.FarN, k*Corners.Spacing))
                            { StartProbes(f, r, far, w.FarAt, w.FarN, k); r.Started = true; }
                    }
                    // Grows s_edges before writing at this request's index.
                    EnsureFlight(flying + 1);
                    for (int n=0;n<2;n++)
                    {
                        int slot = n == 0 ? near : far;
                        if (slot < 0) continue;
                        Corners.Record rec = f.Records[slot];
                        // Only directions that found an edge contribute a point.
                        for (int d=0; d<Corners.Dirs; d++) if (rec.Has[d]) s_edges[myIndex*8 + r.EdgeN++] = rec.Edges[d];
                        // Waiting marks a request whose record still has probes outstanding that
                        // started less than a second ago.
                        if (rec.Pending > 0 && Time.time - rec.StartedAt < 1f) r.Waiting = true;
                    }
                }
                add_flight(ref flying, r);
                // Rays per ordinary check: three for the direct line, three per opening leg, six
                // per edge (two three-ray legs) and one per volume sample. This count must match
                // the layout below and Apply's reads.
                rays += 3 * (1 + r.Routes) + 6 * r.EdgeN + r.VolumeN;
            }
            // Whatever was not flown, including newly started probes, becomes the next Queue;
            // requests that Tidy dropped are discarded here.
            Queue.Clear(); Queue.AddRange(Later); Later.Clear();
            if (flying == 0) return;
            int maxPortals = 0;
            for (int i = 0; i < flying; i++) if (!s_flight[i].Probe) maxPortals = Mathf.Max(maxPortals, s_flight[i].Routes);
            // Entrance rays are cast once, for the largest route count in flight, and every
            // sound's route p uses entrance p.
            s_entranceCount = maxPortals; rays += 3 * maxPortals;
            RayJobs.Ensure(ref s_cmds, ref s_hits, rays, MaxHits);
            QueryParameters q = RayJobs.Query(Room.Mask); int c = 0;
            // Commands 0 to 3*maxPortals-1 are the listener-to-opening rays, and each sound's
            // commands follow from its First index.
            for (int i = 0; i < maxPortals; i++)
            {
                Vector3 p = Portals.List[i].Point; s_entrancePoints[i] = p;
                cast3(listener, p, q, ref c);
            }
            s_entranceRays += maxPortals * 3;
            for (int i = 0; i < flying; i++)
            {
                Req r = s_flight[i]; r.Listener = listener; r.First = c;
                // A probe's commands are 2*K single rays; its At, N and Dir were set by
                // StartProbes.
                if (r.Probe) { probe(r.At, r.N, r.Dir, r.K, q, ref c); s_cornerRays += 2 * r.K; s_flight[i] = r; continue; }
                if (r.Routes > 0) r.P0 = Portals.List[0];
                if (r.Routes > 1) r.P1 = Portals.List[1];
                if (r.Routes > 2) r.P2 = Portals.List[2];
                if (r.Routes > 3) r.P3 = Portals.List[3];
                // Layout per ordinary check: three direct rays, then VolumeN sample rays, then
                // three per opening from the opening to the source, then, for each edge, three
                // listener-to-edge and three edge-to-source rays.
                cast3(listener, r.To, q, ref c);
                SourceVolume.Projection proj = r.VolumeN > 0 ? SourceVolume.Project(r.F, listener, r.To)
                    : default(SourceVolume.Projection);
                for (int n = 0; n < r.VolumeN; n++)
                {
                    Vector3 sample = SourceVolume.Point(proj, r.To, n, r.VolumeN);
                    // Samples are stored at stride 32 so that Apply can read the same points back.
                    s_volumePoints[i * 32 + n] = sample;
                    s_cmds[c++] = Cast(listener, sample, q);
                }
                if (r.Routes > 0) cast3(r.P0.Point, r.To, q, ref c);
                if (r.Routes > 1) cast3(r.P1.Point, r.To, q, ref c);
                if (r.Routes > 2) cast3(r.P2.Point, r.To, q, ref c);
                if (r.Routes > 3) cast3(r.P3.Point, r.To, q, ref c);
                s_direct++; s_volumeRays += r.VolumeN;
                s_openings += r.Routes;
                for (int n=0;n<r.EdgeN;n++)
                {
                    Vector3 edge = s_edges[i*8 + n]; cast3(listener, edge, q, ref c); cast3(edge, r.To, q, ref c);
                }
                s_cornerRays += 2 * r.EdgeN;
                s_flight[i] = r;
            }
            s_flightCount = flying;
            // Each command gets MaxHits hit slots, so the hit sub-array is c*MaxHits long.
            s_job = RayJobs.Submit(s_cmds.GetSubArray(0, c), s_hits.GetSubArray(0, c * MaxHits), 8, MaxHits);
            s_pending = true;
        }

        /// <summary>
        /// Grows the flight array and its per-index side arrays to at least m entries, rounded up
        /// to a power of two no smaller than 64. For m = 65 they grow to 128 flights, 1024 edges
        /// and 4096 samples.
        /// </summary>
        static void EnsureFlight(int m)
        {
            if (s_flight.Length >= m) return;
            int n = Mathf.NextPowerOfTwo(Mathf.Max(64, m));
            Array.Resize(ref s_flight, n);
            Array.Resize(ref s_edges, n * 8);
            Array.Resize(ref s_volumePoints, n * 32);
        }

        /// <summary>
        /// Appends a request stamped with the current world generation, which ChangedDuringFlight
        /// later compares against.
        /// </summary>
        static void add_flight(ref int m, Req r)
        {
            EnsureFlight(m + 1);
            r.Gen = Occlusion.WorldGen;
            s_flight[m++] = r;
        }

        /// <summary>
        /// Resets a corner record for one wall and queues one probe per direction into Later.
        /// Bumping Version makes older probes and results for this slot ignorable, and Pending
        /// counts the directions still to report.
        /// </summary>
        static void StartProbes(AcousticFilter f, Req check, int slot, Vector3 at, Vector3 n, int k)
        {
            Corners.Record r = f.Records[slot]; r.Valid = true; r.At = at; r.N = n; r.Span = k * Corners.Spacing;
            r.Gen = Occlusion.WorldGen; r.Version++;
            r.Pending = Corners.Dirs; r.StartedAt = Time.time;
            for (int i=0;i<Corners.Dirs;i++)
            {
                r.Has[i] = false;
                Later.Add(new Req { F=f, To=check.To, Under=check.Under, Reverb=check.Reverb,
                    Probe=true, Slot=slot, Dir=i, K=k, At=at, N=n, Version=r.Version });
            }
        }

        /// <summary>
        /// Adds three commands at c and advances it; DirectWalls reads them as center, left and
        /// right.
        /// </summary>
        static void cast3(Vector3 from, Vector3 to, QueryParameters q, ref int c)
        { RayJobs.Cast3(s_cmds, from, to, q, ref c); }

        /// <summary>
        /// Adds 2*count commands along one direction from the wall point.
        /// </summary>
        static void probe(Vector3 at, Vector3 n, int dir, int count, QueryParameters q, ref int c)
        {
            // Two parallel rays straddle each candidate edge point and cross the surface.
            const float gap = 0.16f;
            // Each ray starts 0.6 units out along the normal and ends 0.6 units inside, and the
            // two rays of a pair sit 0.08 to either side along the probe direction.
            Vector3 inward = n * 0.6f, bitangent = Corners.Dir(n, dir), across = bitangent * (gap * 0.5f);
            for (int i = 0; i < count; i++)
            {
                Vector3 edge = Corners.Probe(at, bitangent, i);
                s_cmds[c++] = Cast(edge + inward + across, edge - inward + across, q);
                s_cmds[c++] = Cast(edge + inward - across, edge - inward - across, q);
            }
        }

        /// <summary>
        /// Takes the first candidate point, in probe order, where both rays are open, as this
        /// direction's edge. Results for a slot that was reused or invalidated are ignored.
        /// </summary>
        static void ReadProbe(Req r)
        {
            AcousticFilter f = r.F; if (f.Records == null) return;
            Corners.Record rec = f.Records[r.Slot]; if (rec.Version != r.Version || !rec.Valid) return;
            Vector3 bitangent = Corners.Dir(r.N, r.Dir);
            int off = r.First; bool has = false;
            for (int i=0;i<r.K;i++,off+=2)
            {
                // Both rays of the pair must pass for the edge to count as open.
                if (!Open(off, r.To) || !Open(off+1, r.To)) continue;
                rec.Edges[r.Dir] = Corners.Probe(r.At, bitangent, i); rec.Has[r.Dir] = true; has = true;
                break;
            }
            // When the last direction reports, the record is published so that other sounds at the
            // same wall can copy it.
            if (--rec.Pending == 0) SharedEdges.Publish(rec);
            // Re-check the sound once an edge is found or every direction has reported.
            if (has || rec.Pending <= 0)
                Queue.Add(new Req { F=f, To=r.To, Under=r.Under, Reverb=r.Reverb, Corners=true });
        }

        /// <summary>
        /// Scans one command's hit slots in order. A slot that Solids.Of maps to null ends the scan
        /// as open, and any hit whose Counts reaches 1 for the target makes it closed. A full
        /// buffer of lesser hits is also treated as closed.
        /// </summary>
        static bool Open(int cmd, Vector3 to)
        {
            for (int h=0; h<MaxHits; h++)
            {
                Solids.Info info = Solids.Of(s_hits[cmd * MaxHits + h]);
                if (info == null) return true;
                if (Occlusion.Counts(info, to) >= 1.0f) return false;
            }
            return false;
        }

        /// <summary>
        /// Builds a ray that stops 0.05 short of the target: from (0,0,0) to (0,0,10) gives
        /// direction (0,0,1) and length 9.95. A target within 0.15 gets a zero-length ray.
        /// </summary>
        internal static RaycastCommand Cast(Vector3 from, Vector3 to, QueryParameters q)
        {
            Vector3 d = to - from; float m = d.magnitude;
            return m <= 0.15f
                ? new RaycastCommand(from, Vector3.up, q, 0f)
                : new RaycastCommand(from, d / m, q, m - 0.05f);
        }

        /// <summary>
        /// Reads a three-ray group, builds a wall for each ray and combines them, with each ray
        /// starting from a copy of the incoming block. The block written back is the first blocked
        /// one of center, left and right, or else center. The distance weights center by half and
        /// each side by a quarter, so 4, 2 and 6 give 4.
        /// </summary>
        internal static float DirectWalls(NativeArray<RaycastCommand> cmds, NativeArray<RaycastHit> hits,
            int cmd, Vector3 to, ref Occlusion.Block b, out float gain, out float cutoff, out float coverage)
        {
            Occlusion.Block center = b, left = b, right = b;
            float centerDistance = Ray(cmds, hits, cmd, to, ref center);
            float leftDistance = Ray(cmds, hits, cmd + 1, to, ref left);
            float rightDistance = Ray(cmds, hits, cmd + 2, to, ref right);
            Occlusion.Wall(center, out float centerGain, out float centerCutoff);
            Occlusion.Wall(left, out float leftGain, out float leftCutoff);
            Occlusion.Wall(right, out float rightGain, out float rightCutoff);
            // A ray counts as blocked on any wall, terrain or soft hit, or when its through or
            // bend gain is below 1.
            bool centerBlocked = center.Walls > 0 || center.Terrain || center.Soft > 0 ||
                center.Through < 1 || center.BendGain < 1;
            bool leftBlocked = left.Walls > 0 || left.Terrain || left.Soft > 0 ||
                left.Through < 1 || left.BendGain < 1;
            bool rightBlocked = right.Walls > 0 || right.Terrain || right.Soft > 0 ||
                right.Through < 1 || right.BendGain < 1;
            ThreeRayTransmission.Combine(centerGain, centerCutoff, leftGain, leftCutoff, rightGain, rightCutoff,
                centerBlocked, leftBlocked, rightBlocked, out gain, out cutoff, out coverage);
            b = centerBlocked ? center : leftBlocked ? left : rightBlocked ? right : center;
            return 0.50f * centerDistance + 0.25f * (leftDistance + rightDistance);
        }

        /// <summary>
        /// Gain through one opening: the opening-to-source leg cascaded with the
        /// listener-to-opening leg, then with the opening's own diffraction. The result is scaled
        /// by path length and by how much of the direct path is covered.
        /// </summary>
        internal static float PortalTransfer(Vector3 ear, Vector3 source, Portals.Portal portal,
            float directCoverage, float entranceGain, float entranceCut, float exitGain, float exitCut,
            out float cutoff)
        {
            Diffraction.Opening(ear, portal.Point, portal.Dir, portal.Radius, source,
                out float depth, out float depthCut);
            SpectralPaths.Cascade(exitGain, exitCut, entranceGain, entranceCut,
                out float gain, out cutoff);
            SpectralPaths.Cascade(gain, cutoff, depth, depthCut, out gain, out cutoff);
            return gain * Portals.LengthGain(ear, portal, source) *
                ThreeRayTransmission.IndirectAmplitude(directCoverage);
        }

        /// <summary>
        /// Same as the public overload, using the batch's own buffers.
        /// </summary>
        static float DirectWalls(int cmd, Vector3 to, ref Occlusion.Block b,
            out float gain, out float cutoff, out float coverage)
        {
            return DirectWalls(s_cmds, s_hits, cmd, to, ref b, out gain, out cutoff, out coverage);
        }

        /// <summary>
        /// Single-ray variant that returns the wall gain and cutoff for one command.
        /// </summary>
        internal static float VolumeRay(NativeArray<RaycastCommand> cmds, NativeArray<RaycastHit> hits,
            int cmd, Vector3 to, ref Occlusion.Block b, out float gain, out float cutoff)
        {
            float distance = Ray(cmds, hits, cmd, to, ref b);
            Occlusion.Wall(b, out gain, out cutoff);
            return distance;
        }

        /// <summary>
        /// Walks one command's hits into the block and returns Occlusion.Along's distance. Terrain
        /// is cleared first so that Ridge runs only when this ray itself met terrain, and the
        /// incoming terrain flag is restored afterwards. A full hits buffer is passed as a flag to
        /// Along.
        /// </summary>
        static float Ray(NativeArray<RaycastCommand> cmds, NativeArray<RaycastHit> hits, int cmd, Vector3 to,
            ref Occlusion.Block b)
        {
            bool inheritedTerrain = b.Terrain;
            b.Terrain = false;
            int hitCount = RayJobs.ReadHits(hits, cmd, MaxHits, Line); Vector3 from = cmds[cmd].from;
            float distance = Occlusion.Along(Line, hitCount, from, to, ref b, hitCount >= MaxHits);
            if (b.Terrain) Occlusion.Ridge(from, to, ref b);
            b.Terrain |= inheritedTerrain;
            return distance;
        }

        /// <summary>
        /// Returns a value from 0 to 1: how far the perceived direction moves from the source
        /// toward via. extraSeconds is the detour's extra length at 343 m/s. With no indirect
        /// energy the result is 0, and with no direct energy it is 1. Otherwise, as the delay
        /// grows, it blends from the energy share to a ramp over 8 to 12 dB of indirect excess, and
        /// then to a ramp over -2 to 2 dB.
        /// </summary>
        static float HeardFrom(Vector3 listener, Vector3 source, Vector3 via,
            float eDirect, float eIndirect)
        {
            float extraSeconds = ((via - listener).magnitude + (source - via).magnitude - (source - listener).magnitude) / 343f;
            if (eIndirect <= 0f) return 0f;
            if (eDirect <= 0f) return 1f;
            float reverseDiffuseDb = 10f * Mathf.Log10(eIndirect / eDirect);
            float energyBalance = eIndirect / (eDirect + eIndirect);
            float definiteIndirect = Mathf.Clamp01((reverseDiffuseDb - 8f) / 4f);
            float definiteDirect = Mathf.Clamp01((reverseDiffuseDb + 2f) / 4f);
            // A real bend is at least fractions of a millisecond; its whole ambiguity ends by 60 ms.
            float bendBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.0005f, 0.0020f, extraSeconds));
            float ambiguityEnd = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.040f, 0.060f, extraSeconds));
            // Example: indirect energy ten times direct is 10 dB, so the energy share is 0.909,
            // definiteIndirect 0.5 and definiteDirect 1. A 1 ms detour gives bendBlend 0.259 and
            // ambiguityEnd 0, so the result is about 0.80.
            return Mathf.Lerp(Mathf.Lerp(energyBalance, definiteIndirect, bendBlend),
                definiteDirect, ambiguityEnd);
        }

        /// <summary>
        /// Rotates the listener-to-source direction toward via by fraction w and keeps the source
        /// distance; degenerate directions return the source.
        /// </summary>
        static Vector3 Toward(Vector3 listener, Vector3 source, Vector3 via, float w)
        {
            Vector3 ds = source - listener, dv = via - listener;
            float dist = ds.magnitude;
            if (dist < 0.001f || dv.sqrMagnitude < 1.0e-6f) return source;
            Vector3 d = Vector3.Slerp(ds / dist, dv.normalized, w);
            return listener + d * dist;
        }

        /// <summary>
        /// Checks whether geometry changed since the request's generation near any part of its
        /// path. For a probe that is a region around At covering its span plus 0.6. For an ordinary
        /// check it is the direct line and every opening and edge leg, within 6.1.
        /// </summary>
        static bool ChangedDuringFlight(in Req r, int flightIndex)
        {
            if (r.Gen == Occlusion.WorldGen) return false;
            float radius = 6.1f;
            if (r.Probe)
                return Occlusion.ChangedNear(r.Gen, r.At, r.At, r.K * Corners.Spacing + 0.6f);
            if (Occlusion.ChangedNear(r.Gen, r.Listener, r.To, radius)) return true;
            for (int i = 0; i < r.Routes; i++)
            {
                Portals.Portal portal = i == 0 ? r.P0 : i == 1 ? r.P1 : i == 2 ? r.P2 : r.P3;
                if (Occlusion.ChangedNear(r.Gen, r.Listener, portal.Point, radius) ||
                    Occlusion.ChangedNear(r.Gen, portal.Point, r.To, radius)) return true;
            }
            for (int i = 0; i < r.EdgeN; i++)
            {
                Vector3 edge = s_edges[flightIndex * 8 + i];
                if (Occlusion.ChangedNear(r.Gen, r.Listener, edge, radius) ||
                    Occlusion.ChangedNear(r.Gen, edge, r.To, radius)) return true;
            }
            return false;
        }

        // Continues from the saved index when the frame's time budget runs out.
        static bool Apply()
        {
            // Consumes job results into the sounds' filters and returns false if it stopped on the
            // time budget. Occlusion.Own is set to the source's root while that source's hits are
            // read, and is null whenever Apply returns or moves on.
            bool oc = Plugin.Occlusion.Value; long stop = Frame.Until; int start = s_applied;
            // Entrance legs are read only on the first pass of a job and kept in the static arrays
            // for resumed passes.
            if (start == 0)
            {
                Occlusion.Own = null;
                for (int p = 0; p < s_entranceCount; p++)
                {
                    Occlusion.Block b = Occlusion.Block.Clear;
                    DirectWalls(3 * p, s_entrancePoints[p], ref b,
                        out s_entranceGain[p], out s_entranceCutoff[p], out float entranceCoverage);
                    if (entranceCoverage > 0f) s_entranceObstructed++;
                }
            }
            while (s_applied < s_flightCount)
            {
                // The time check is skipped until at least one request has been applied in this
                // call, so every call makes progress.
                if (s_applied > start && Stopwatch.GetTimestamp() > stop)
                { Occlusion.Own = null; return false; }
                // The flight slot's filter reference is cleared as the request is taken.
                Req r = s_flight[s_applied]; s_flight[s_applied].F = null; AcousticFilter f = r.F;
                if (f == null) { s_applied++; continue; }
                if (ChangedDuringFlight(r, s_applied))
                {
                    // Geometry changed near this path while the job ran: drop the result and re-check the live position.
                    s_discardedStaleJobs++; f.EdgeModelValid = false;
                    // A stale probe invalidates its record only if the slot was not reused
                    // meanwhile; bumping Version makes the remaining probes for it ignorable.
                    if (r.Probe && f.Records != null)
                    {
                        Corners.Record c = f.Records[r.Slot];
                        if (c.Version == r.Version) { c.Valid = false; c.Pending = 0; c.Version++; }
                    }
                    // Only a sound that is still playing and active is re-queued, at its current
                    // position.
                    if (f.Source != null && f.Source.isPlaying && f.Active)
                        Enqueue(f, f.transform.position,
                            Underwater.Muffles(f.transform.position, f.transform),
                            Plugin.RoomReverb.Value && !f.Source.bypassReverbZones);
                    s_applied++; continue;
                }
                if (r.Probe)
                {
                    Occlusion.Own = f.ShapeRoot != null ? f.ShapeRoot.root : null;
                    if (oc) ReadProbe(r);
                    Occlusion.Own = null; s_applied++; continue;
                }
                float directDistance = 0f;
                Occlusion.Own = f.ShapeRoot != null ? f.ShapeRoot.root : null;
                Occlusion.Block block = Occlusion.Block.Clear;
                float directGain = 1f, cut = 22000f, coverage = 0f;
                // The first three commands from First are the direct line.
                if (oc) directDistance = DirectWalls(r.First, r.To, ref block,
                    out directGain, out cut, out coverage);
                // The coverage and analytic models need every ray to cross at most one wall, with
                // no terrain or soft hits.
                bool coverageModelAvailable = block.Walls <= 1 && !block.Terrain && block.Soft <= 0f;
                if (oc && r.VolumeN > 0)
                {
                    // Direct and volume rays are averaged by power: gains are squared and summed,
                    // high-frequency energy likewise, coverage becomes the fraction of blocked
                    // rays and distance the mean. Example: with three samples, a fully covered
                    // direct line and one blocked sample, coverage is 2/4 = 0.5.
                    float directPower = directGain * directGain, highPower =
                        SpectralPaths.HighEnergy(directGain, cut), blockedSum = coverage,
                        distanceSum = directDistance;
                    for (int n = 0; n < r.VolumeN; n++)
                    {
                        Occlusion.Block volumeBlock = Occlusion.Block.Clear;
                        float volumeDistance = Ray(s_cmds, s_hits, r.First + 3 + n,
                            s_volumePoints[s_applied * 32 + n], ref volumeBlock);
                        Occlusion.Wall(volumeBlock, out float volumeGain, out float volumeCut);
                        if (volumeBlock.Walls > 1 || volumeBlock.Terrain || volumeBlock.Soft > 0) coverageModelAvailable = false;
                        directPower += volumeGain * volumeGain;
                        highPower += SpectralPaths.HighEnergy(volumeGain, volumeCut);
                        blockedSum += volumeBlock.Walls > 0 || volumeBlock.Terrain || volumeBlock.Soft > 0 ||
                            volumeBlock.Through < 1 || volumeBlock.BendGain < 1 ? 1f : 0f;
                        distanceSum += volumeDistance;
                        // The first ray that hit a wall supplies the block, or failing that its
                        // first box, for the analytic and corner steps.
                        if (!block.HasWall && volumeBlock.HasWall) block = volumeBlock;
                        else if (block.FirstBox == null && volumeBlock.FirstBox != null) block.FirstBox = volumeBlock.FirstBox;
                    }
                    float inverse = 1f / (r.VolumeN + 1f);
                    SpectralPaths.Decode(directPower * inverse, highPower * inverse,
                        out directGain, out cut);
                    coverage = blockedSum * inverse; directDistance = distanceSum * inverse;
                }
                bool analyticAvailable = false;
                // The analytic box model replaces gain, cutoff and coverage when it can evaluate.
                if (oc && coverageModelAvailable && !block.Terrain && block.Soft <= 0f)
                {
                    if (block.FirstBox != null)
                        AnalyticOcclusion.Bind(f, block.FirstBox.C as BoxCollider, block.FirstBox, r.To);
                    if (AnalyticOcclusion.Evaluate(f, r.Listener, r.To, out float analyticGain,
                        out float analyticCut, out float analyticCoverage))
                    { directGain = analyticGain; cut = analyticCut; coverage = analyticCoverage;
                        directDistance = analyticCoverage; analyticAvailable = true; }
                }
                if (!analyticAvailable)
                    f.AnalyticWall = null;
                if (oc)
                {
                    // The measured walls feed the corner decision in the next Enqueue and the
                    // corner matching in Step.
                    f.Walls = Corners.From(block);
                    ContinuousEdges.Measured(f, block, r.Listener, r.To);
                }
                float bestGain = 0f, bestCut = 22000f; Vector3 bestPoint = r.To;
                int bestKind = 0; bool bestEdgeClear = false;
                float portalPower = 0f, portalHeard = 0f, portalHigh = 0f; Vector3 portalDir = Vector3.zero; int portalCount = 0;
                float edgePower = 0f, edgeHigh = 0f; Vector3 edgeSum = Vector3.zero; int edgeCount = 0; bool edgesClear = true;
                float spread = 0f;
                // Opening legs start after the three direct rays and the volume samples.
                int cmd = r.First + 3 + r.VolumeN;
                f.LastOcc = directDistance; f.LastCoverage = coverage;
                f.LastVolumeSamples = r.VolumeN;
                bool blocked = coverage > 0f;
                // A wall was seen without corner routing, so a follow-up check with corners is
                // queued.
                if (oc && block.Walls > 0 && !r.Corners && !analyticAvailable)
                    Queue.Add(new Req { F = f, To = r.To, Under = r.Under, Reverb = r.Reverb, Corners = true });
                if (blocked) s_blocked++; else s_clear++;
                if (oc && blocked)
                {
                    float directPower = directGain * directGain;
                    // Route p uses entrance p because both come from the start of Portals.List.
                    // cmd advances by 3 per route even when a route is skipped, and by 3*Routes
                    // when the path is clear, which keeps the edge offsets right.
                    for (int p = 0; p < r.Routes; p++, cmd += 3)
                    {
                        Portals.Portal portal = p == 0 ? r.P0 : p == 1 ? r.P1 : p == 2 ? r.P2 : r.P3;
                        Occlusion.Block b = Occlusion.Block.Clear;
                        DirectWalls(cmd, r.To, ref b, out float g, out float pc, out _);
                        g = PortalTransfer(r.Listener, r.To, portal, coverage,
                            s_entranceGain[p], s_entranceCutoff[p], g, pc, out pc);
                        if (g <= 0f) continue;
                        float power = g * g;
                        Vector3 toward = portal.Point - r.Listener;
                        if (toward.sqrMagnitude > 1.0e-6f)
                        {
                            portalDir += toward.normalized * power;
                            // Each opening adds its power-weighted direction and heard share for
                            // the direction blend below.
                            portalHeard += power * HeardFrom(r.Listener, r.To, portal.Point, directPower, power);
                            portalPower += power;
                            portalHigh += SpectralPaths.HighEnergy(g, pc);
                            portalCount++;
                        }
                        if (g > bestGain) { bestGain = g; bestCut = pc; bestPoint = portal.Point; bestKind = 1; }
                    }
                    // Several openings are heard together as one power sum.
                    if (portalCount > 1 && portalPower > 1.0e-8f)
                        SpectralPaths.Decode(portalPower, portalHigh, out bestGain, out bestCut);
                }
                else cmd += 3 * r.Routes;
                // Each edge adds a route made of a listener-to-edge leg and an edge-to-source leg.
                for (int n = 0; n < r.EdgeN; n++, cmd += 6)
                {
                    // Edges are evaluated only when the direct path is blocked and no analytic
                    // model applies, but cmd still advances by 6.
                    if (!oc || !blocked || analyticAvailable) continue;
                    Vector3 edge = s_edges[s_applied * 8 + n];
                    Occlusion.Block a = Occlusion.Block.Clear, b2 = Occlusion.Block.Clear;
                    // Round and RoundAt are set only around the two edge legs and cleared right
                    // after.
                    Occlusion.Round = true; Occlusion.RoundAt = edge;
                    DirectWalls(cmd, edge, ref a, out float gA, out float cA, out float coverA);
                    DirectWalls(cmd + 3, r.To, ref b2, out float gB, out float cB, out float coverB);
                    Occlusion.Round = false;
                    Diffraction.Round(r.Listener, edge, r.To, out float dg, out float dc);
                    SpectralPaths.Cascade(gA, cA, gB, cB, out gA, out cA);
                    SpectralPaths.Cascade(gA, cA, dg, dc, out gA, out cA);
                    gA *= Corners.LengthGain(r.Listener, edge, r.To) *
                        ThreeRayTransmission.IndirectAmplitude(coverage);
                    if (gA > 1e-6f)
                    {
                        float power = gA * gA;
                        edgePower += power;
                        edgeHigh += SpectralPaths.HighEnergy(gA, cA);
                        edgeSum += power * edge;
                        edgeCount++;
                        if (coverA > 0f || coverB > 0f) edgesClear = false;
                    }
                    if (gA > bestGain)
                    { bestGain = gA; bestCut = cA; bestPoint = edge; bestKind = 2; bestEdgeClear = coverA <= 0f && coverB <= 0f; }
                }
                // With no openings, several edges combine by power, and the route point becomes
                // their power-weighted mean.
                if (portalCount == 0 && edgeCount > 0 && edgePower > 1.0e-8f)
                {
                    SpectralPaths.Decode(edgePower, edgeHigh, out bestGain, out bestCut);
                    bestPoint = edgeSum / edgePower; bestKind = 2; bestEdgeClear = edgesClear;
                }
                // At strength 0 the walls let everything through, so no way round them is added.
                if (AcousticMath.OcclusionStrength <= 0f) { bestGain = 0f; bestKind = 0; }
                float gain = directGain, gainCut = cut;
                // For a clear path, the recorded corners may add attenuation through Illuminated.
                if (oc && !blocked && Corners.Illuminated(f.Records, r.Listener, r.To, out float illGain, out float illCut))
                    SpectralPaths.Cascade(gain, gainCut, illGain, illCut, out gain, out gainCut);
                bool routed = false; Vector3 routePoint = r.To;
                if (bestGain > 0f)
                {
                    // share is the path's energy fraction: direct gain 0.2 and path gain 0.4 give
                    // powers 0.04 and 0.16, so share is 0.8.
                    float directPower = gain * gain, pathPower = bestGain * bestGain;
                    float share = pathPower / (directPower + pathPower);
                    SpectralPaths.Combine(gain, gainCut, bestGain, bestCut, out gain, out gainCut);
                    float heard = HeardFrom(r.Listener, r.To, bestPoint, directPower, pathPower);
                    if (bestKind == 1 && portalCount > 1 && portalPower > 1.0e-8f)
                    {
                        // Perceived direction: opening directions combined by their energy share.
                        float length = portalDir.magnitude;
                        if (length > 1.0e-6f)
                        {
                            // focus is the length of the power-weighted sum of unit directions
                            // divided by total power. Two equal openings at right angles give
                            // about 0.707 and spread 0.293, while opposite ones cancel, giving
                            // spread 1 and no route.
                            float focus = Mathf.Clamp01(length / portalPower);
                            spread = 1f - focus;
                            heard = portalHeard / portalPower * focus;
                            // The blended direction is placed at the best opening's distance
                            // before Toward turns the source toward it.
                            Vector3 via = r.Listener + portalDir / length * (bestPoint - r.Listener).magnitude;
                            routePoint = Toward(r.Listener, r.To, via, heard);
                        }
                        else { heard = 0f; routePoint = r.To; spread = 1f; }
                    }
                    else routePoint = Toward(r.Listener, r.To, bestPoint, heard);
                    f.RouteSpread = spread * share;
                    routed = heard > 0f;
                }
                bool volumeFresnel = false;
                // With one wall, volume samples and no openings or edges, the continuous edge
                // model may replace the result. It counts as routed only if the route point moved
                // more than 0.01.
                if (oc && !analyticAvailable && r.VolumeN > 0 && coverageModelAvailable && block.Walls == 1 &&
                    portalCount == 0 && edgeCount == 0 &&
                    ContinuousEdges.EvaluateVolume(f, r.Listener, r.To, s_volumePoints, s_applied * 32, r.VolumeN,
                        out float fresnelGain, out float fresnelCut, out Vector3 fresnelPoint))
                {
                    gain = fresnelGain; gainCut = fresnelCut; routePoint = fresnelPoint;
                    routed = (routePoint - r.To).sqrMagnitude > 0.0001f; volumeFresnel = true;
                }
                f.AnalyticActive = analyticAvailable;
                f.AnalyticHasPortal = analyticAvailable && portalCount > 0;
                if (analyticAvailable)
                {
                    // Indirect gain is stored divided by the square root of coverage; with no
                    // path, or coverage at or below 0.0001, it is 0.
                    f.AnalyticIndirectGain = bestGain > 0f && coverage > 0.0001f ? bestGain / Mathf.Sqrt(coverage) : 0f;
                    f.AnalyticIndirectCutoff = bestCut;
                    f.LastCoverage = coverage;
                    volumeFresnel = false;
                }
                else f.AnalyticIndirectGain = 0f;
                if (routed)
                {
                    if (bestKind == 1) s_portalWins++;
                    else if (bestKind == 2) s_cornerWins++;
                }
                else if (blocked) s_noPath++;
                Occlusion.Own = null;
                f.UnderAmount = Underwater.SourceAmount(r.To, f.transform);
                // Underwater is applied last, after all path choices.
                Underwater.Apply(ref gain, ref gainCut, f.UnderAmount);
                // Label of the model that decided the result, checked in this order.
                f.AcousticPath = f.AnalyticActive ? (bestGain > 0f ? "analytic-box+indirect" : "analytic-box-coverage")
                    : volumeFresnel ? "volume-fresnel"
                    : bestKind == 2 ? "corner" : bestKind == 1 ? "portal"
                    : blocked ? (coverage < 1f ? "direct-partial" : "direct-through") : "direct-clear";
                f.AcousticRouteCount = portalCount + edgeCount;
                f.AcousticResolvedAt = Time.time;
                f.AcousticGeneration = Occlusion.WorldGen;
                f.Set(gain, gainCut, false);
                if (bestGain <= 0f) f.RouteSpread = 0f;
                f.Routed = routed;
                f.RoutePoint = routePoint;
                // Without an opening, the analytic model's bend share places the route point
                // between the source and its edge point.
                if (analyticAvailable && !f.AnalyticHasPortal)
                {
                    float bend = Mathf.Clamp01(f.AnalyticBendShare);
                    f.Routed = bend > 0.001f;
                    f.RoutePoint = Vector3.Lerp(r.To, f.AnalyticEdgePoint, bend);
                }
                // The edge model may override later only for a result with no analytic model, no
                // volume samples and no openings, and with either no edges or a clear winning
                // edge.
                f.EdgeCanOverride = !f.AnalyticActive && r.VolumeN == 0 && portalCount == 0 &&
                    (edgeCount == 0 || (bestKind == 2 && bestEdgeClear));
                f.EdgePositionKnown = false;
                if (r.Reverb && f.Source != null)
                    Occlusion.Send(f, Occlusion.ReverbSend((r.To - r.Listener).magnitude, f.TargetGain));
                // A watched loop is evaluated again at the live listener and source positions.
                if (f.WatchLoop)
                    ContinuousEdges.Evaluate(f, Hearing.At, f.transform.position);
                s_applied++;
            }
            // A finished flight resets the resume index and the entrance count for the next job.
            s_flightCount = 0; s_applied = 0; s_entranceCount = 0;
            return true;
        }

        /// <summary>
        /// Waits for any job, drops the flight's filter references and clears the queue without
        /// applying results.
        /// </summary>
        internal static void Flush()
        {
            if (s_pending) { s_job.Complete(); s_pending = false; }
            for (int i = 0; i < s_flightCount; i++) s_flight[i].F = null;
            s_flightCount = 0; s_applied = 0; s_entranceCount = 0; Queue.Clear();
        }

        /// <summary>
        /// Flushes first so that the job is complete before its native buffers are disposed.
        /// </summary>
        internal static void Shutdown()
        {
            Flush();
            SharedEdges.Clear();
            RayJobs.Dispose(ref s_cmds, ref s_hits);
        }
    }
}
