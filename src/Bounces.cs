/*
 * Turns the room survey's per-direction hits into first-bounce points and reflected directions,
 * casts those reflections as a batched raycast job to find second bounces while a wake window is
 * open, and tracks a smoothed distant echo. Schedule fills staging arrays and either publishes
 * them at once or leaves that to Complete. Complete publishes them together with the second-bounce
 * results, so both sets describe the same survey. Wake opens the window; Batch calls it for
 * blocked sounds and reads results through Pick, Cost and LengthGain.
 */
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace ElmeLix;

/// <summary>
/// First and second reflections of the room rays. The first bounce comes straight from the room
/// survey; the second is cast as a batched job for a short while after a sound was found blocked.
/// The same survey also estimates a distant echo from large open faces.
/// </summary>
internal static class Bounces
{
    /// <summary>
    /// Number of survey directions; every per-direction array has this length.
    /// </summary>
    internal const int Count = 64;
    /// <summary>
    /// Most routes Pick returns, and the size of Batch's Tried buffer.
    /// </summary>
    internal const int Tries = 3;
    /// <summary>
    /// Length of each second-bounce ray.
    /// </summary>
    const float MaxDistance = 50f;

    /// <summary>
    /// Published per direction: bounce point, reflected direction, absorption and whether it
    /// exists, with suffix 1 for the first bounce and 2 for the second.
    /// </summary>
    internal static readonly Vector3[] P1 = new Vector3[Count];
    internal static readonly Vector3[] P2 = new Vector3[Count];
    internal static readonly Vector3[] R1 = new Vector3[Count];
    internal static readonly Vector3[] R2 = new Vector3[Count];
    internal static readonly float[] A1 = new float[Count];
    internal static readonly float[] A2 = new float[Count];
    internal static readonly bool[] Has1 = new bool[Count];
    internal static readonly bool[] Has2 = new bool[Count];

    /// <summary>
    /// Staging copies of the first bounce, written by Schedule and published once the second
    /// bounces are ready.
    /// </summary>
    static readonly Vector3[] s_p1 = new Vector3[Count];
    static readonly Vector3[] s_r1 = new Vector3[Count];
    static readonly float[] s_a1 = new float[Count];
    static readonly bool[] s_has1 = new bool[Count];
    /// <summary>
    /// Maps each packed command index back to its survey direction.
    /// </summary>
    static readonly int[] Label = new int[Count];

    internal static Vector3 EchoDir = Vector3.forward;
    internal static float EchoDist = 20f;
    internal static float EchoAbsorb = 0.1f;
    internal static float EchoGain;

    static NativeArray<RaycastCommand> s_cmds;
    static NativeArray<RaycastHit> s_hits;
    static JobHandle s_job;
    static bool s_pending;
    static int s_cast;
    /// <summary>
    /// Second rays are cast while Time.time is below this.
    /// </summary>
    static float s_secondNeededUntil;
    static int s_secondUsed;
    static int s_secondSkipped;

    internal struct Try
    {
        internal Vector3 Heard;
        internal Vector3 End;
        internal Vector3 Mirror;
        internal float Cost;
        internal float Length;
        internal float Score;
    }

    /// <summary>A blocked sound keeps the second bounce alive for a second and a half.</summary>
    internal static void Wake()
    {
        // The window is only ever extended, and Room.Invalidate runs only when the window had
        // already run out.
        bool expired = Time.time >= s_secondNeededUntil;
        s_secondNeededUntil = Mathf.Max(s_secondNeededUntil, Time.time + 1.5f);
        if (expired)
        {
            Room.Invalidate();
        }
    }

    internal static void Schedule(Vector3[] dirs, float covered)
    {
        // A job still pending from the last call is completed without publishing its second
        // bounces.
        if (s_pending)
        {
            s_job.Complete();
            s_pending = false;
        }

        bool second = Plugin.Occlusion.Value && Time.time < s_secondNeededUntil;
        if (second && !s_cmds.IsCreated)
        {
            s_cmds = new NativeArray<RaycastCommand>(Count, Allocator.Persistent);
            s_hits = new NativeArray<RaycastHit>(Count, Allocator.Persistent);
        }

        QueryParameters q = new QueryParameters(Room.Mask, false, QueryTriggerInteraction.Ignore, false);
        int cast = 0;
        float bestEcho = 0f;
        float echoDist = 0f;
        float echoAbsorb = 0f;
        int faces = 0;
        Vector3 echoDir = Vector3.forward;
        for (int i = 0; i < Count && i < dirs.Length; i++)
        {
            s_has1[i] = Room.Hit[i];
            if (!s_has1[i])
            {
                continue;
            }

            float absorb = Room.Alpha[i];
            Vector3 normal = Room.Normal[i];
            // The bounce point sits 0.1 m off the surface so the reflected ray does not start
            // inside the face it hit.
            s_p1[i] = Room.Point[i] + normal * 0.1f;
            s_r1[i] = Vector3.Reflect(dirs[i], normal);
            s_a1[i] = absorb;
            if (second)
            {
                s_cmds[cast] = new RaycastCommand(s_p1[i], s_r1[i], q, MaxDistance);
                Label[cast] = i;
                cast++;
            }

            // Far faces seen head-on are the candidates for a distinct echo.
            float facing = Vector3.Dot(-dirs[i], normal);
            float dist = Room.Dist[i];
            // An echo face must be at least 15 m away, seen nearly head-on, not far below the
            // horizon and not a tree.
            if (dist >= 15f && facing > 0.7f && dirs[i].y > -0.25f && !Room.Tree[i])
            {
                faces++;
                // For example, facing 0.9, absorption 0.2 and 20 m give 0.9 × 0.8 / 20 = 0.036;
                // the strongest face wins.
                float strength = facing * (1f - absorb) / dist;
                if (strength > bestEcho)
                {
                    bestEcho = strength;
                    echoDist = dist;
                    echoAbsorb = absorb;
                    echoDir = dirs[i];
                }
            }
        }

        s_cast = cast;
        // Without a second pass, or with nothing for it to cast, the first bounces are published
        // at once; otherwise Complete publishes them together with the second-bounce results so
        // both stay in step.
        if (!second || cast == 0)
        {
            for (int i = 0; i < Count; i++)
            {
                Has1[i] = s_has1[i];
                P1[i] = s_p1[i];
                R1[i] = s_r1[i];
                A1[i] = s_a1[i];
                Has2[i] = false;
            }

            s_secondSkipped++;
        }
        else
        {
            s_secondUsed++;
        }

        if (cast > 0)
        {
            // Each second ray keeps a single hit.
            s_job = RaycastCommand.ScheduleBatch(s_cmds.GetSubArray(0, cast), s_hits.GetSubArray(0, cast), 16, 1);
            JobHandle.ScheduleBatchedJobs();
            s_pending = true;
        }

        float target = 0f;
        if (bestEcho > 0f)
        {
            // Echo needs at least two qualifying faces and reaches full strength at four, then
            // drops with absorption and coverage. Coverage up to 0.2 leaves it untouched, and 0.7
            // or more silences it. For example, three faces, absorption 0.1 and coverage 0.5 give
            // 2/3 × 0.9 × 0.4 = 0.24.
            target = Mathf.Clamp01((faces - 1) / 3f) * (1f - echoAbsorb) * Mathf.Clamp01(1.4f - 2f * covered);
            if (target > 0.005f)
            {
                // If the echo was already audible, direction and distance move halfway to the new
                // face; otherwise both jump straight to it.
                EchoDir = Vector3.Slerp(EchoGain > 0.005f ? EchoDir : echoDir, echoDir, 0.5f).normalized;
                EchoDist = Mathf.Lerp(EchoGain > 0.005f ? EchoDist : echoDist, echoDist, 0.5f);
                EchoAbsorb = echoAbsorb;
            }
        }

        // The gain eases 35% toward its target per call and snaps to zero once it fades with no
        // target.
        EchoGain = Mathf.Lerp(EchoGain, target, 0.35f);
        if (EchoGain < 0.003f && target <= 0f)
        {
            EchoGain = 0f;
        }
    }

    /// <summary>
    /// Returns early when nothing is pending, because in that case Schedule has already published.
    /// Otherwise the second bounce is stored only where Room.Surface accepts the hit, using the
    /// just-published P1 and R1 that the ray was cast from.
    /// </summary>
    internal static void Complete()
    {
        if (!s_pending)
        {
            return;
        }

        s_job.Complete();
        s_pending = false;
        for (int i = 0; i < Count; i++)
        {
            Has1[i] = s_has1[i];
            P1[i] = s_p1[i];
            R1[i] = s_r1[i];
            A1[i] = s_a1[i];
            Has2[i] = false;
        }

        for (int n = 0; n < s_cast; n++)
        {
            int i = Label[n];
            if (Room.Surface(P1[i], R1[i], s_hits[n], MaxDistance, out Vector3 point, out Vector3 normal, out float _, out float absorb, out bool _))
            {
                P2[i] = point + normal * 0.1f;
                R2[i] = Vector3.Reflect(R1[i], normal);
                A2[i] = absorb;
                Has2[i] = true;
            }
        }
    }

    /// <summary>
    /// Drops any job without publishing and marks every direction as having no bounce. EchoDir and
    /// EchoDist are kept, but the echo is silenced.
    /// </summary>
    internal static void Clear()
    {
        if (s_pending)
        {
            s_job.Complete();
            s_pending = false;
        }

        for (int i = 0; i < Count; i++)
        {
            Has1[i] = false;
            Has2[i] = false;
        }

        EchoGain = 0f;
    }

    /// <summary>Fills <paramref name="into"/> with the best-scoring bounces and returns how many there are.</summary>
    internal static int Pick(Vector3 listener, Vector3 sound, Try[] into)
    {
        // Each first bounce is offered on its own, and again with its second bounce when one
        // exists. Length holds only the listener-side part of the path.
        int got = 0;
        for (int i = 0; i < Count; i++)
        {
            if (!Has1[i])
            {
                continue;
            }

            float toFirst = (P1[i] - listener).magnitude;
            Consider(into, ref got, new Try { Heard = P1[i], End = P1[i], Mirror = R1[i], Cost = 1.5f * A1[i], Length = toFirst }, sound);
            if (Has2[i])
            {
                Consider(into, ref got, new Try
                {
                    Heard = P1[i],
                    End = P2[i],
                    Mirror = R2[i],
                    Cost = 1.5f * (A1[i] + A2[i]),
                    Length = toFirst + (P2[i] - P1[i]).magnitude,
                }, sound);
            }
        }

        return got;
    }

    static void Consider(Try[] into, ref int got, Try t, Vector3 sound)
    {
        // Score falls with total path length, absorption cost and turn. turn is 0 when the
        // reflection points straight at the sound and 1 when it points away. For example, a 20 m
        // path with cost 0.15 and no turn scores 1 / (20 × 1.15) ≈ 0.043.
        Vector3 rest = sound - t.End;
        float length = t.Length + rest.magnitude;
        float aim = rest.sqrMagnitude > 0.001f ? Vector3.Dot(t.Mirror, rest.normalized) : 1f;
        float turn = 0.5f * (1f - aim);
        t.Score = 1f / (Mathf.Max(1f, length) * (1f + t.Cost + turn));

        int slot = -1;
        // Once full, the lowest-scoring entry is replaced, and only by a strictly better route;
        // the entries stay unsorted.
        if (got < Tries)
        {
            slot = got++;
        }
        else
        {
            float worst = float.MaxValue;
            for (int i = 0; i < Tries; i++)
            {
                float score = into[i].Score;
                if (score < worst)
                {
                    worst = score;
                    slot = i;
                }
            }

            if (t.Score <= worst)
            {
                return;
            }
        }

        into[slot] = t;
    }

    internal static float Cost(Try t, Vector3 sound)
    {
        // The same absorption-plus-turn cost that Consider scores with, here added to Batch's wall
        // count.
        return t.Cost + 0.5f * (1f - Vector3.Dot(t.Mirror, (sound - t.End).normalized));
    }

    internal static float LengthGain(Vector3 listener, Try t, Vector3 sound)
    {
        // Straight distance over path length, clamped to 0.25–1. For example, 10 m straight
        // against a 20 m path gives 0.5.
        float straight = (sound - listener).magnitude;
        float path = t.Length + (sound - t.End).magnitude;
        return Mathf.Clamp(straight / Mathf.Max(0.01f, path), 0.25f, 1f);
    }

    internal static string Summary()
    {
        int first = 0;
        int second = 0;
        for (int i = 0; i < Count; i++)
        {
            if (Has1[i])
            {
                first++;
            }

            if (Has2[i])
            {
                second++;
            }
        }

        string echo = EchoGain > 0.003f ? EchoGain.ToString("F2") + " from " + EchoDist.ToString("F0") + " m" : "none";
        string s = "bounces " + first + "+" + second + " (second rays enabled " + s_secondUsed + " room checks, skipped " + s_secondSkipped
            + "), echo " + echo;
        // The second-ray counters reset on each call; bounce counts and echo are read live.
        s_secondUsed = s_secondSkipped = 0;
        return s;
    }

    internal static void Shutdown()
    {
        // Clear completes any pending job before the native buffers are disposed.
        Clear();
        if (s_cmds.IsCreated)
        {
            s_cmds.Dispose();
            s_hits.Dispose();
        }
    }
}
