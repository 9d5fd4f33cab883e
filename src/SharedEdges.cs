/*
 * Keeps the last 128 completed corner probe sets in a ring buffer. Publish copies a finished
 * Corners.Record into the next slot, overwriting the oldest entry. TryCopy searches from newest to
 * oldest for an entry whose position, normal and span are close enough to fill a new record
 * instead. Entries from before the last Clear are skipped, and entries whose area
 * Occlusion.ChangedNear reports as changed are dropped. Counters accumulate until Summary or Clear
 * resets them.
 */
using UnityEngine;

namespace ElmeLix;

// Probe sets for a wall corner, keyed on nothing but position, normal and span, so
// one probe set per corner can be reread by every later request for the same corner.
internal static class SharedEdges
{
    private sealed class Entry
    {
        internal int Generation;
        internal int World;
        internal Vector3 At, Normal;
        internal float Span;
        internal readonly Vector3[] Edges = new Vector3[4];
        internal readonly bool[] Has = new bool[4];
    }

    private const int Capacity = 128;
    private const float HitTolerance = 0.08f, NormalTolerance = 0.99f;
    private static readonly Entry[] Entries = new Entry[Capacity];
    /// <summary>
    /// s_next is the slot Publish writes next; s_used counts filled slots and stops growing at
    /// Capacity.
    /// </summary>
    private static int s_next, s_used;
    private static int s_world;
    internal static int Hits, Misses, Published;

    internal static void Clear()
    {
        for (int i = 0; i < Entries.Length; i++) Entries[i] = null;
        s_next = s_used = 0;
        s_world++;
        Published = Misses = Hits = 0;
    }

    internal static bool TryCopy(Corners.Record into, Vector3 at, Vector3 n, float requiredSpan)
    {
        for (int k = 0; k < Capacity && k < s_used; k++)
        {
            // Walks backwards from the last written slot; with s_next at 0 and k at 0 this gives
            // (0 - 1 + 128) % 128 = 127, the newest slot after a wrap.
            int i = (s_next - 1 - k + Capacity) % Capacity;
            var e = Entries[i];
            // An entry matches only if its span covers the request to within 1e-3, the dot of its
            // normal with n is at least 0.99, and its position lies within 0.08 of at.
            if (e == null || e.World != s_world || e.Span + 1e-3f < requiredSpan ||
                Vector3.Dot(e.Normal, n) < NormalTolerance ||
                (e.At - at).sqrMagnitude > HitTolerance * HitTolerance)
                continue;
            // a cached verdict older than a structural edit nearby could be stale
            if (Occlusion.ChangedNear(e.Generation, e.At, e.At, e.Span + 0.6f))
            {
                Entries[i] = null;
                continue;
            }
            into.Valid = true; into.At = e.At; into.N = e.Normal; into.Span = e.Span; into.Gen = e.Generation;
            into.Pending = 0;
            into.Version++;
            System.Array.Copy(e.Has, into.Has, 4);
            System.Array.Copy(e.Edges, into.Edges, 4);
            Hits++;
            return true;
        }
        Misses++;
        return false;
    }

    internal static void Publish(Corners.Record rec)
    {
        // Only valid records with no pending probes, and whose area is unchanged since their
        // generation, are cached.
        if (rec == null || !rec.Valid || rec.Pending != 0 ||
            Occlusion.ChangedNear(rec.Gen, rec.At, rec.At, rec.Span + 0.6f)) return;
        var e = Entries[s_next];
        if (e == null) e = Entries[s_next] = new Entry();
        e.World = s_world;
        e.Generation = rec.Gen; e.At = rec.At; e.Normal = rec.N; e.Span = rec.Span;
        System.Array.Copy(rec.Has, e.Has, 4);
        System.Array.Copy(rec.Edges, e.Edges, 4);
        s_next = (s_next + 1) % Capacity;
        if (s_used < Capacity) s_used++;
        Published++;
    }

    internal static string Summary()
    {
        var s = $"shared edges cache {Hits} reused, {Misses} misses, {Published} completed probe sets";
        Published = Misses = Hits = 0;
        return s;
    }
}
