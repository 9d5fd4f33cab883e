/*
 * Turns each queued sound request into a run of raycasts, runs them all as one Unity batched
 * raycast job, and on the following Step reads the hits back to set each filter's gain, cutoff and
 * heard position. Enqueue fills Queue. Step first completes and applies the job it scheduled last
 * time, then lays out commands for each request in a fixed order and copies the request into
 * s_flight. Apply walks the hit buffer in that same order, so the layout in Step and the reads in
 * Apply must change together. Flush and Shutdown drop in-flight work without applying it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;

namespace ElmeLix;

/// <summary>
/// Collects the casts every filter needs — the direct path, the openings, the corners and the
/// reflections — into one batched raycast job. The results are applied on the next step.
/// </summary>
internal static class Batch
{
    internal static void Enqueue(AcousticFilter f, Vector3 to, bool under, bool reverb)
    {
        if (f == null)
        {
            return;
        }

        // A placed source whose gain already rounds to zero does not need to ask the room.
        if ((f.Kind == AcousticFilter.Kinds.Ambient || f.Kind == AcousticFilter.Kinds.Other)
            && f.Placed && f.DistanceGain < 0.0001f && !AcousticFilter.GlobalActive)
        {
            s_silentRaysSkipped++;
            return;
        }

        // With occlusion off, no rays are cast. The filter is set straight to the open or
        // under-water values, and its last result is cleared so the next request does not ask for
        // corner and bounce rays.
        if (!Plugin.Occlusion.Value)
        {
            f.Set(under ? 0.45f : 1f, under ? 400f : 22000f, snap: false);
            f.LastOcc = 0f;
            f.LastBlocker = null;
            f.Routed = false;
            return;
        }

        // Portal, corner and bounce rays are requested only when this filter's previous result was
        // blocked (LastOcc at least 0.3), so a sound that was clear last time costs a single ray.
        Queue.Add(new Req { F = f, To = to, Under = under, Reverb = reverb, Corners = f.LastOcc >= 0.3f });
    }

    // ── Scheduling ──────────────────────────────────────────────────────────────────────────────

    static readonly List<Req> Queue = new List<Req>(64);

    /// <summary>
    /// Path statistics since the last call; the counters are reset afterwards.
    /// </summary>
    internal static string Summary()
    {
        string s = "paths rays direct " + s_direct + ", openings " + s_openings + ", corners " + s_cornerRays + ", bounces "
            + s_reflectionRays + "; checks clear " + s_clear + ", blocked " + s_blocked
            + ", chosen opening " + s_portalWins + ", corner " + s_cornerWins + ", reflection " + s_bounceWins
            + " (second " + s_secondBounceWins + "), through walls " + s_noPath
            + ", inaudible sound checks skipped " + s_silentRaysSkipped;
        s_reflectionRays = s_cornerRays = s_openings = s_direct = s_silentRaysSkipped = s_noPath = s_secondBounceWins
            = s_bounceWins = s_cornerWins = s_portalWins = s_blocked = s_clear = 0;
        return s;
    }

    /// <summary>
    /// Results lag one call: the job scheduled here is read by the next Step, which is why a
    /// pending job is completed and applied before the queue is laid out.
    /// </summary>
    internal static void Step(Vector3 listener)
    {
        if (s_pending)
        {
            s_job.Complete();
            s_pending = false;
            Apply();
        }

        int n = Queue.Count;
        if (n == 0)
        {
            return;
        }

        // At most two portals are tried per request, taken from the front of Portals.List.
        int op = Mathf.Min(2, Portals.List.Count);

        int cast = 0;
        foreach (Req r in Queue)
        {
            // Worst-case command count per request: one direct ray, and for corner requests the
            // portal rays, ten corner rays (two per point in Pts) and up to Bounces.Tries bounce
            // rays. For example, with three portals listed and no area radius, a corner request
            // reserves 1 + 2 + 10 + 3 = 16.
            cast += 1 + (r.Corners ? op + 10 + 3 : 0) + (r.F != null && r.F.AreaRadius > 0f ? 4 : 0);
        }

        // Buffers grow only when too small, to a power of two of at least 64, and the hit buffer
        // holds MaxHits slots per command. s_flight can be replaced here because the previous
        // flight was already applied above.
        if (!s_cmds.IsCreated || s_cmds.Length < cast || s_flight.Length < n)
        {
            if (s_cmds.IsCreated)
            {
                s_cmds.Dispose();
                s_hits.Dispose();
            }

            int size = Mathf.NextPowerOfTwo(Mathf.Max(64, cast));
            s_cmds = new NativeArray<RaycastCommand>(size, Allocator.Persistent);
            s_hits = new NativeArray<RaycastHit>(size * MaxHits, Allocator.Persistent);
            s_flight = new Req[Mathf.NextPowerOfTwo(Mathf.Max(64, n))];
        }

        // Only layers in Room.Mask are hit, and trigger colliders are ignored.
        QueryParameters q = new QueryParameters(Room.Mask, false, QueryTriggerInteraction.Ignore, false);
        int k = 0;
        for (int i = 0; i < n; i++)
        {
            Req r = Queue[i];
            r.Listener = listener;
            // First marks where this request's commands start; Apply reads from here in the same
            // order: direct, portals, corner pairs, bounces.
            r.First = k;
            r.Routes = r.Corners ? op : 0;
            if (r.Routes > 0)
            {
                r.P0 = Portals.List[0];
            }

            if (r.Routes > 1)
            {
                r.P1 = Portals.List[1];
            }

            s_cmds[k++] = Cast(listener, r.To, q);
            if (r.Routes > 0)
            {
                s_cmds[k++] = Cast(r.P0.Point, r.To, q);
            }
            if (r.Routes > 1)
            {
                s_cmds[k++] = Cast(r.P1.Point, r.To, q);
            }

            s_direct++;
            s_openings += r.Routes;

            if (r.Corners)
            {
                // The corner search is centred on the last blocking hit, using its distance along
                // the path and its collider, with half the listener-to-source distance as the
                // fallback distance.
                Corners.Around(listener, r.To, r.F != null ? r.F.LastBlockDist : (r.To - listener).magnitude * 0.5f,
                    r.F != null ? r.F.LastBlocker : null, Pts);
                // Pts is scratch shared by every request, so the five points are copied into the
                // request before the next request overwrites them.
                r.C0 = Pts[0];
                r.C1 = Pts[1];
                r.C2 = Pts[2];
                r.C3 = Pts[3];
                r.C4 = Pts[4];
                foreach (Vector3 c in Pts)
                {
                    s_cmds[k++] = Cast(listener, c, q);
                    s_cmds[k++] = Cast(c, r.To, q);
                }

                // Tried is also shared, so up to three picked bounces are copied out; each gets
                // one ray from its end point to the source.
                r.Bn = Bounces.Pick(listener, r.To, Tried);
                if (r.Bn > 0)
                {
                    r.B0 = Tried[0];
                }
                if (r.Bn > 1)
                {
                    r.B1 = Tried[1];
                }
                if (r.Bn > 2)
                {
                    r.B2 = Tried[2];
                }
                for (int b = 0; b < r.Bn; b++)
                {
                    s_cmds[k++] = Cast(Tried[b].End, r.To, q);
                }

                s_cornerRays += 10;
                s_reflectionRays += r.Bn;
            }

            // Req is a struct, so the copy stored here carries the fields set above; the copy in
            // Queue is not updated.
            s_flight[i] = r;
        }

        s_flightCount = n;
        Queue.Clear();

        // Only the first k commands and their hit slots are submitted, with eight commands per job
        // and up to MaxHits hits per ray. ScheduleBatchedJobs starts the workers now instead of
        // leaving the job queued.
        s_job = RaycastCommand.ScheduleBatch(s_cmds.GetSubArray(0, k), s_hits.GetSubArray(0, k * MaxHits), 8, MaxHits);
        JobHandle.ScheduleBatchedJobs();
        s_pending = true;
    }

    /// <summary>
    /// Stops the ray 0.5 m short of the target, so hits in that last half metre are never counted.
    /// For example, points 10 m apart give a 9.5 m ray. Points 0.6 m apart or closer get a
    /// zero-length ray, so such short paths count as unobstructed.
    /// </summary>
    static RaycastCommand Cast(Vector3 from, Vector3 to, QueryParameters q)
    {
        Vector3 d = to - from;
        float max = d.magnitude;
        return max > 0.6f
            ? new RaycastCommand(from, d / max, q, max - 0.5f)
            : new RaycastCommand(from, Vector3.up, q, 0f);
    }

    static float Walls(int cmd, Vector3 to, out float first)
    {
        return Walls(cmd, to, out first, out Collider blocker);
    }

    /// <summary>
    /// Sums the occlusion weight of every hit stored for command cmd, and reports the nearest hit
    /// that counted along with its collider. When nothing counts, first stays float.MaxValue and
    /// blocker stays null. Empty hit slots have a null collider. For ocean sources, Heightmap hits
    /// within 15 m of the target are skipped.
    /// </summary>
    static float Walls(int cmd, Vector3 to, out float first, out Collider blocker)
    {
        float occ = 0f;
        first = float.MaxValue;
        blocker = null;
        for (int i = 0; i < MaxHits; i++)
        {
            RaycastHit h = s_hits[cmd * MaxHits + i];
            if (h.collider == null)
            {
                continue;
            }

            if (s_shore && (h.point - to).sqrMagnitude < 15f * 15f && h.collider.GetComponentInParent<Heightmap>() != null)
            {
                continue;
            }

            float c = Occlusion.Counts(h.collider, to);
            if (c <= 0f)
            {
                continue;
            }

            occ += c;
            if (h.distance < first)
            {
                first = h.distance;
                blocker = h.collider;
            }
        }

        return occ;
    }

    /// <summary>Keeps whichever route lets the most through.</summary>
    static bool Consider(float occ, float lengthGain, Vector3 at, ref float bestGain, ref float bestCutoff, ref float bestOcc, ref Vector3 bestAt)
    {
        Occlusion.Muffle(occ, out float g, out float cut);
        g *= lengthGain;
        if (g <= bestGain)
        {
            return false;
        }

        bestGain = g;
        bestCutoff = cut;
        bestOcc = occ;
        bestAt = at;
        return true;
    }

    /// <summary>
    /// Reads the hits of each request in flight and blends the direct path with the best
    /// alternative route found.
    /// </summary>
    static void Apply()
    {
        bool occ = Plugin.Occlusion.Value;
        for (int n = 0; n < s_flightCount; n++)
        {
            Req r = s_flight[n];
            // The stored reference is cleared so the array does not hold filters past this step.
            s_flight[n].F = null;
            AcousticFilter f = r.F;
            if (f == null)
            {
                continue;
            }

            float wall = 0f;
            float first = 0f;
            // Occlusion.Own and s_shore are per-request settings read by Walls, and both are reset
            // after the route search.
            Occlusion.Own = f.ShapeRoot != null ? f.ShapeRoot.root : null;
            s_shore = f.Kind == AcousticFilter.Kinds.Ocean;
            Collider direct = null;
            if (occ)
            {
                wall = Walls(r.First, r.To, out first, out direct);
            }

            // LastBlockDist feeds the corner search of this filter's next request.
            f.LastBlockDist = first < float.MaxValue ? first : (r.To - r.Listener).magnitude * 0.5f;

            float bestGain = 0f;
            float bestCutoff = 22000f;
            float bestOcc = 0f;
            Vector3 bestAt = r.To;
            int bestKind = 0;
            bool second = false;
            int sc = r.First + 1;
            f.LastOcc = wall;
            f.LastBlocker = wall >= 0.3f ? direct : null;
            // 0.3 is the blocked threshold used throughout; it also sets Corners in Enqueue and
            // keeps second bounces awake through Bounces.Wake.
            if (wall >= 0.3f)
            {
                s_blocked++;
                Bounces.Wake();
            }
            else
            {
                s_clear++;
            }

            if (occ && wall >= 0.3f)
            {
                for (int p = 0; p < r.Routes; p++)
                {
                    Portals.Portal pt = p == 0 ? r.P0 : r.P1;
                    if (Consider(Walls(sc, r.To, out _) + Portals.Bend(pt, r.To), Portals.LengthGain(r.Listener, pt, r.To), pt.Point, ref bestGain, ref bestCutoff, ref bestOcc, ref bestAt))
                    {
                        bestKind = 1;
                    }
                    sc++;
                }
            }
            else
            {
                // Skipped routes still advance sc so that later reads stay aligned with the layout
                // from Step.
                sc += r.Routes;
            }

            if (r.Corners)
            {
                Vector3[] pts = { r.C0, r.C1, r.C2, r.C3, r.C4 };
                for (int ci = 0; ci < 5; ci++)
                {
                    if (occ && f.LastOcc >= 0.3f)
                    {
                        Vector3 c = pts[ci];
                        if (Consider(Walls(sc, c, out _) + Walls(sc + 1, r.To, out _) + Corners.Bend(r.Listener, c, r.To), Corners.LengthGain(r.Listener, c, r.To), c, ref bestGain, ref bestCutoff, ref bestOcc, ref bestAt))
                        {
                            bestKind = 2;
                        }
                    }
                    // sc advances by two whether or not the corner was scored, matching the two
                    // rays Step laid out per corner.
                    sc += 2;
                }

                for (int bi = 0; bi < r.Bn; bi++)
                {
                    if (occ && f.LastOcc >= 0.3f)
                    {
                        Bounces.Try t = bi == 0 ? r.B0 : bi == 1 ? r.B1 : r.B2;
                        if (Consider(Walls(sc, r.To, out _) + Bounces.Cost(t, r.To), Bounces.LengthGain(r.Listener, t, r.To), t.Heard, ref bestGain, ref bestCutoff, ref bestOcc, ref bestAt))
                        {
                            bestKind = 3;
                            // A bounce counts as a second bounce when its end lies more than 0.2 m
                            // from its first bounce point.
                            second = (t.End - t.Heard).sqrMagnitude > 0.04f;
                        }
                    }
                    sc++;
                }
            }

            Occlusion.Muffle(wall, out float g, out float c2);
            bool routed = false;
            Vector3 heard = r.To;
            if (bestGain > 0f)
            {
                // Direct and routed gains add as energies. For example, direct 0.2 and route 0.6
                // give wg 0.04, pg 0.36, pAt 0.9 and gain sqrt(0.4) ≈ 0.63; the heard point moves
                // 90% of the way to the route point.
                float wg = g * g;
                float pg = bestGain * bestGain;
                float pAt = pg / (wg + pg);
                float pOcc = Mathf.Lerp(wall, bestOcc, pAt);
                // The cutoff is a log-space average weighted by energy. With the weights above,
                // 1000 Hz direct and 10000 Hz routed give about 7900 Hz.
                c2 = Mathf.Exp((wg * Mathf.Log(c2) + pg * Mathf.Log(bestCutoff)) / (wg + pg));
                g = Mathf.Min(1f, Mathf.Sqrt(wg + pg));
                wall = pOcc;
                heard = Vector3.Lerp(r.To, bestAt, pAt);
                routed = pAt > 0.05f;
            }

            if (routed)
            {
                if (bestKind == 1)
                {
                    s_portalWins++;
                }
                else if (bestKind == 2)
                {
                    s_cornerWins++;
                }
                else if (bestKind == 3)
                {
                    s_bounceWins++;
                    if (second)
                    {
                        s_secondBounceWins++;
                    }
                }
            }
            else if (wall >= 0.3f)
            {
                // A sound counts as through walls only when no route carried it and the blended
                // occlusion is still blocked.
                s_noPath++;
            }

            Occlusion.Own = null;
            s_shore = false;

            if (r.Under)
            {
                // Under water: half gain and a 400 Hz ceiling.
                g *= 0.45f;
                c2 = Mathf.Min(c2, 400f);
            }

            f.Set(g, c2, snap: false);
            f.Routed = routed;
            f.RoutePoint = heard;
            // The mix is only raised here, never lowered. A wall value of 1 gives at least 0.55,
            // and 2.8 or more gives 1.
            if (wall > 0.05f && r.Reverb && f.Source != null)
            {
                // A sound behind a wall gets more of the reverb zone.
                f.Source.reverbZoneMix = Mathf.Max(f.Source.reverbZoneMix, Mathf.Min(1f, 0.3f + 0.25f * wall));
            }
        }

        s_flightCount = 0;
    }

    /// <summary>
    /// Finishes the job but discards its results, drops filter references and empties the queue, so
    /// the next Step starts with no pending work.
    /// </summary>
    internal static void Flush()
    {
        if (s_pending)
        {
            s_job.Complete();
            s_pending = false;
        }

        for (int n = 0; n < s_flightCount; n++)
        {
            s_flight[n].F = null;
        }

        s_flightCount = 0;
        Queue.Clear();
    }

    /// <summary>
    /// The native buffers are disposed only after Flush has completed any job still writing to
    /// them.
    /// </summary>
    internal static void Shutdown()
    {
        Flush();
        if (s_cmds.IsCreated)
        {
            s_cmds.Dispose();
            s_hits.Dispose();
        }
    }

    /// <summary>
    /// Counters reported and reset by Summary.
    /// </summary>
    static int s_direct;
    static int s_openings;
    static int s_cornerRays;
    static int s_reflectionRays;
    static int s_clear;
    static int s_blocked;
    static int s_portalWins;
    static int s_cornerWins;
    static int s_bounceWins;
    static int s_secondBounceWins;
    static int s_noPath;
    static int s_silentRaysSkipped;

    /// <summary>
    /// One filter's request: filled by Enqueue, extended in Step with the listener, command offset
    /// and chosen route points, then consumed by Apply.
    /// </summary>
    struct Req
    {
        public AcousticFilter F;
        public Vector3 To;
        public Vector3 Listener;
        public bool Under;
        public bool Reverb;
        public bool Corners;
        public int First;
        public int Routes;
        public Portals.Portal P0;
        public Portals.Portal P1;
        public Vector3 C0, C1, C2, C3, C4;
        public int Bn;
        public Bounces.Try B0, B1, B2;
    }

    static readonly Bounces.Try[] Tried = new Bounces.Try[Bounces.Tries];

    /// <summary>
    /// Hits kept per ray; the hit buffer has this many slots per command.
    /// </summary>
    const int MaxHits = 8;
    static readonly Vector3[] Pts = new Vector3[5];
    static Req[] s_flight = new Req[64];
    static int s_flightCount;
    static NativeArray<RaycastCommand> s_cmds;
    static NativeArray<RaycastHit> s_hits;
    static JobHandle s_job;
    /// <summary>
    /// True while a scheduled job's results have not yet been applied.
    /// </summary>
    static bool s_pending;
    static bool s_shore;
}
