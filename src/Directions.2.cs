using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Jobs;

namespace ElmeLix
{
    /// <summary>
    /// Works out, one update late and in a job, where every tracked filter stands from the
    /// listener, and from that its distance gain, width, facing and air cutoffs, echo delay,
    /// Doppler shift and the direction it is heard from.
    /// </summary>
    internal static class Directions
    {
        private static readonly List<AcousticFilter> List = new List<AcousticFilter>(256);
        private static readonly List<AcousticFilter> Changed = new List<AcousticFilter>(64);
        private static TransformAccessArray s_taa;

        private static NativeArray<Vector4> s_dirs;
        private static JobHandle s_job;
        private static bool s_pending;

        internal static void Want(AcousticFilter f)
        {
            // Queued keeps a filter from being listed twice before Apply runs.
            if (!f.Queued) { f.Queued = true; Changed.Add(f); }
        }

        /// <summary>
        /// Adds and removes the filters queued by <see cref="Want"/>, keeping each filter's Slot
        /// equal to its index in the job arrays.
        /// </summary>
        private static void Apply()
        {
            if (Changed.Count == 0) return;
            if (!s_taa.isCreated) s_taa = new TransformAccessArray(256);

            foreach (var f in Changed)
            {
                // The cast to object skips only true nulls; a destroyed filter goes on to be
                // removed below.
                if ((object)f == null) continue;
                f.Queued = false;

                // Unity's == treats a destroyed filter as null, so it is taken out of the arrays.
                bool want = f != null && f.Tracked;
                if (want && f.Slot < 0)
                {
                    f.Slot = List.Count;
                    List.Add(f);
                    s_taa.Add(f.transform);
                }
                else if (!want && f.Slot >= 0)
                {
                    int at = f.Slot, last = List.Count - 1;
                    // Swap-back removal here must match the list below, or slots would stop
                    // matching job indices.
                    s_taa.RemoveAtSwapBack(at);
                    var end = List[last];
                    List[at] = end;
                    // The moved filter takes the freed index so its Slot stays right.
                    if ((object)end != null) end.Slot = at;
                    List.RemoveAt(last);
                    f.Slot = -1;
                }
            }
            Changed.Clear();

            // Must be grown before the job is scheduled, since the job writes one entry per
            // transform.
            if (!s_dirs.IsCreated || s_dirs.Length < List.Count)
            {
                if (s_dirs.IsCreated) s_dirs.Dispose();
                // Grown in powers of two so new filters do not reallocate the array every time.
                s_dirs = new NativeArray<Vector4>(Mathf.NextPowerOfTwo(Mathf.Max(256, List.Count)), Allocator.Persistent);
            }
        }

        internal static void Step(Transform listener)
        {
            if (s_pending)
            {
                // The job was scheduled at the end of the last call, so it has usually finished.
                s_job.Complete();
                s_pending = false;

                // The job's results were taken at last call's listener pose; the listener's pose
                // now is used to read them.
                Vector3 self = listener.position;
                Quaternion rot = listener.rotation;
                Quaternion inv = Quaternion.Inverse(rot);
                Doppler.Frame(self);
                // Below this gain the echo is treated as absent and echo values are left as they
                // were.
                bool bouncing = Bounces.EchoGain > 0.003f;
                Vector3 reflection = self + Bounces.EchoDir * Bounces.EchoDist;
                float dt = Time.deltaTime;

                // Wind as a vector, for the sounds it carries.
                Vector3 windOwn = Vector3.zero;
                if (EnvMan.instance != null)
                    windOwn = EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity();

                for (int i = 0; i < List.Count; i++)
                {
                    var f = List[i];
                    if (f == null) continue; // destroyed since it was listed

                    // A filter added since the job was scheduled reads an entry from the last job
                    // or zero.
                    Vector4 d = s_dirs[i];
                    f.LastDist = d.w;

                    // A parked filter is not part of the sound's world yet.
                    if (f.Placed)
                    {
                        Doppler.Update(f, d.w, dt);

                        // zsfx patterns already set their own pitch each frame, so the shift goes in
                        // after them instead of being two competing writes.
                        if (f.Kind == AcousticFilter.Kinds.Other) Doppler.ApplyOther(f);
                    }

                    // The echo goes around the self by the shortest way out and back.
                    if (bouncing && f.Placed)
                    {
                        // Back to world space: from the listener along the direction by the
                        // distance, then measured from the reflection point.
                        Vector3 wrap = self + rot * new Vector3(d.x, d.y, d.z) * d.w - reflection;
                        float goes = wrap.magnitude + Bounces.EchoDist;
                        // Extra path length over 343 m/s gives the delay in seconds.
                        f.EchoDelay = Mathf.Max(0f, goes - d.w) / 343f;
                        f.EchoShare = Mathf.Clamp(d.w / Mathf.Max(0.1f, goes), 0f, 0.5f);
                    }

                    var dir = new Vector3(d.x, d.y, d.z);

                    if (f.Placed)
                    {
                        // Distance fade, raised a little for a sound the wind carries toward the listener.
                        Vector3 axis = -(rot * dir);
                        float toward = Vector3.Dot(windOwn, axis);
                        // Boost only from 15 m, reaching full at 75 m, and always kept between
                        // 0.65 and 1.3.
                        f.DistanceGain = f.FadeAt(d.w) * Mathf.Clamp(1f + 0.35f * toward * Mathf.Clamp01((d.w - 15f) / 60f), 0.65f, 1.3f);

                        // An area sound is as wide as it covers at this distance.
                        if (f.AreaRadius > 0f) f.Width = Mathf.Max(f.BaseWidth, Area.WidthAt(f.AreaRadius, d.w));

                        // A sound facing away from the listener loses its highs.
                        Transform facing = f.Facing;
                        if (facing != null)
                        {
                            float cos = Vector3.Dot(facing.forward, axis);
                            // Log-interpolates from 22000 Hz facing sideways to 5000 Hz facing
                            // directly away.
                            f.FacingCutoff = cos >= 0 ? 22000 : Mathf.Exp(Mathf.Lerp(Mathf.Log(22000), Mathf.Log(5000), -cos));
                        }
                    }

                    // Air absorption by distance.
                    if (f.Placed) f.AirCutoff = AcousticFilter.AirAt(d.w);

                    if (f.Hrtf && f.Kind != AcousticFilter.Kinds.Ambient)
                    {
                        var point = f.Routed ? f.RoutePoint : Vector3.zero;
                        Vector3 route = point - self;
                        // A routed sound is heard from its route point, turned into the listener's space.
                        f.SetDirection(point != Vector3.zero && route.sqrMagnitude > 1e-4f ? inv * route.normalized : dir);
                    }
                }
            }

            Apply();
            // With nothing tracked no job runs, and s_pending stays false.
            if (List.Count == 0) return;

            s_job = new Job { Pos = listener.position, InvRot = Quaternion.Inverse(listener.rotation), Dirs = s_dirs }
                .ScheduleReadOnly(s_taa, 16);
            JobHandle.ScheduleBatchedJobs();
            s_pending = true;
        }

        /// <summary>
        /// Finishes the pending job and applies the queued changes without scheduling a new one.
        /// </summary>
        internal static void Idle()
        {
            Flush();
            Apply();
        }

        internal static void Flush()
        {
            // The job must finish before the native arrays are touched or disposed.
            if (s_pending) { s_job.Complete(); s_pending = false; }
        }

        internal static void Shutdown()
        {
            Flush();

            // The filters outlive the arrays, so their slots and queued marks are cleared.
            foreach (var f in List) if ((object)f != null) f.Slot = -1;
            foreach (var f in Changed) if ((object)f != null) f.Queued = false;
            List.Clear();
            Changed.Clear();
            if (s_taa.isCreated) s_taa.Dispose();
            if (s_dirs.IsCreated) s_dirs.Dispose();
        }

        private struct Job : IJobParallelForTransform
        {
            public Vector3 Pos;
            public Quaternion InvRot;
            public NativeArray<Vector4> Dirs;

            public void Execute(int i, TransformAccess t)
            {
                if (!t.isValid) return;
                Vector3 delta = t.position - Pos;
                float d = delta.magnitude;
                // A sound at the listener gets a forward direction instead of dividing by near
                // zero.
                Vector3 dir = d > 0.01f ? InvRot * (delta / d) : Vector3.forward;
                Dirs[i] = new Vector4(dir.x, dir.y, dir.z, d);
            }
        }
    }

}
