/*
 * Manages persistent native buffers for batched physics raycasts and schedules them as jobs.
 * Callers size the arrays with Ensure or EnsureFixed, fill commands (Cast3 writes three), Submit
 * them, complete the handle, read each command's hits with ReadHits, and finally Dispose. The
 * command and hit arrays are always created and freed as a pair.
 */
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace ElmeLix;

internal static class RayJobs
{
    /// <summary>
    /// Trigger colliders are ignored, and only one face per collider is reported, with no
    /// backfaces.
    /// </summary>
    internal static QueryParameters Query(int mask) =>
        new QueryParameters(mask, false, QueryTriggerInteraction.Ignore, false);

    internal static void Ensure(
        ref NativeArray<RaycastCommand> commands,
        ref NativeArray<RaycastHit> hits,
        int required,
        int hitsPerRay)
    {
        if (commands.IsCreated && commands.Length >= required)
            return;
        if (commands.IsCreated)
        {
            commands.Dispose();
            hits.Dispose();
        }

        // Capacity rounds up to a power of two, at least 64. For example, required 100 gives 128
        // commands and 128 × hitsPerRay hits; old contents are discarded, not copied.
        var size = Mathf.NextPowerOfTwo(Mathf.Max(64, required));
        commands = new NativeArray<RaycastCommand>(size, Allocator.Persistent);
        hits = new NativeArray<RaycastHit>(size * hitsPerRay, Allocator.Persistent);
    }

    internal static void EnsureFixed(
        ref NativeArray<RaycastCommand> commands,
        ref NativeArray<RaycastHit> hits,
        int count)
    {
        // Allocates only once: later calls keep the first size even if count differs, with one hit
        // slot per command.
        if (commands.IsCreated)
            return;
        commands = new NativeArray<RaycastCommand>(count, Allocator.Persistent);
        hits = new NativeArray<RaycastHit>(count, Allocator.Persistent);
    }

    internal static JobHandle Submit(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> hits, int minimumCommandsPerJob, int maxHits)
    {
        var handle = RaycastCommand.ScheduleBatch(commands, hits, minimumCommandsPerJob, maxHits);
        // Flushes queued jobs so workers start now rather than when the handle is completed.
        JobHandle.ScheduleBatchedJobs();
        return handle;
    }

    internal static void Cast3(
        NativeArray<RaycastCommand> commands,
        Vector3 from,
        Vector3 to,
        QueryParameters query,
        ref int index)
    {
        Occlusion.Lines(from, to, out var right, out var up);
        commands[index++] = Batch.Cast(from, to, query);
        commands[index++] = Batch.Cast(from + right, to + right, query);
        commands[index++] = Batch.Cast(from + up, to + up, query);
    }

    internal static int ReadHits(NativeArray<RaycastHit> hits, int first, int maxHits, RaycastHit[] destination)
    {
        var found = 0;
        for (var i = 0; i < maxHits; i++)
        {
            var hit = hits[first * maxHits + i];
            // A zero instance ID marks the end of this command's filled slots. For example, with
            // first 2 and maxHits 4, the loop reads indices 8 to 11.
            if (hit.colliderInstanceID == 0)
                break;
            destination[found++] = hit;
        }
        return found;
    }

    internal static void Dispose(ref NativeArray<RaycastCommand> commands, ref NativeArray<RaycastHit> hits)
    {
        if (!commands.IsCreated)
            return;
        commands.Dispose();
        hits.Dispose();
    }
}
