using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Jobs;
using Unity.Collections;
using Unity.Jobs;

namespace ElmeLix {
  /// <summary>
  /// Keeps every tracked filter in a slot. Slot i means the same filter in List, s_taa, s_dirs,
  /// s_ears and s_dop. A job scheduled in one Step is read back in a later one.
  /// </summary>
  internal static class Directions {

    static readonly List<AcousticFilter> List = new List<AcousticFilter>(256);
    static readonly List<AcousticFilter> Changed = new List<AcousticFilter>(64);
    static TransformAccessArray s_taa;
    static NativeArray<Vector4> s_dirs, s_ears;
    static JobHandle s_job;
    static bool s_pending;
    const float SlowEvery = 0.25f;
    static float s_slowNext;
    // Ear position as of the scheduled batch: the main thread recovers each
    // sampled source from it and the job's ear direction and range.
    static Vector3 s_jobEar;
    // Per-slot last range and smoothed range rate along the source-to-ear line.
    static NativeArray<Vector2> s_dop;
    static Vector3 s_lastEar;
    static float s_lastAt = -1f;

    /// <summary>
    /// The Queued flag keeps a filter in Changed at most once. Apply reads Tracked only when it
    /// runs, so whether the filter is added or removed is decided then.
    /// </summary>
    internal static void Want(AcousticFilter f) {
      if (f.Queued) return;
      f.Queued = true;
      Changed.Add(f);
    }

    // TransformAccessArray lets each job use the worker's current position.
    // Transform.position is not a general cross-thread read in Unity 2019,
    // so this path stays limited to transforms explicitly tracked here.
    internal static void Step(Transform listener) {
      AnalyticWorker.CompleteReady();
      // Complete only once last frame's job has finished.
      if (s_pending) {
        // While the job still runs, the whole step is skipped, including Apply. This keeps the
        // slot arrays from changing under the job.
        if (!s_job.IsCompleted) return;
        s_job.Complete();
        s_pending = false;
        Vector3 lp = listener.position;
        Quaternion inv = Quaternion.Inverse(listener.rotation);
        float now = Time.time;
        // Wind, air and ground are updated only every SlowEvery seconds.
        bool slow = now >= s_slowNext;
        if (slow) s_slowNext = now + SlowEvery;
        Vector3 wind = Vector3.zero;
        if (slow && EnvMan.instance != null)
          wind = EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity();

        for (int i = 0; i < List.Count; i++) {
          AcousticFilter f = List[i];
          if (f == null) continue;
          Vector4 d = s_dirs[i];
          Vector4 e = s_ears[i];
          f.LastDist = e.w;
          // Range rate is positive while the source recedes. For example, 10 m/s away gives 350 /
          // 360 ≈ 0.972.
          f.Doppler = f.Placed && Plugin.RealDistance.Value && Plugin.DopplerOn.Value
            ? Doppler.Speed / (Doppler.Speed + s_dop[i].y) : 1f;

          if (f.Kind == AcousticFilter.Kinds.Other) {
            if (f.Doppler != 1f || f.OtherPitchKnown) Doppler.ApplyOther(f);
          }

          Vector3 pos = new Vector3(d.x, d.y, d.z);
          Vector3 toS = pos - lp;
          float dist = toS.magnitude;
          Vector3 dir = dist > 0.01f ? inv * (toS / dist) : Vector3.forward;

          if (slow && f.Placed) {
            // Only the wind component along the line carries the sound
            Vector3 ear = new Vector3(e.x, e.y, e.z);
            // The ear vector is the unit source-to-ear direction, so the dot product is the wind
            // blowing toward the ear.
            float speed = 12f * Vector3.Dot(wind, ear);
            float exposure = Plugin.Occlusion.Value ? Ambience.WindExposure : 1f;
            float carryDb = WindCarryDb(speed, e.w, exposure, Room.GroundSoftness,
                Room.GroundReceiverHeight, Plugin.Wind.Value);
            // Decibels to linear gain: +6 dB is about 2.0x.
            f.DistanceGain = f.PastRange(e.w) * Mathf.Pow(10f, carryDb / 20f);
          }
          if (slow && f.Placed) {
            f.SetAir(e.w);
            Ground(f, pos);
          }

          // Loop watching and the analytic worker use the source position the
          // job sampled.
          if (f.WatchLoop || f.AnalyticActive) {
            // The job stored (Ear - p) / range and the range. Ear minus that direction times the
            // range gives back p. It must use the ear as scheduled, not the current one.
            Vector3 sampled = s_jobEar - new Vector3(e.x, e.y, e.z) * e.w;
            if (f.WatchLoop) {
              ContinuousEdges.Evaluate(f, Hearing.At, sampled);
              Occlusion.WatchLoop(f, sampled, Hearing.At, now);
            }
            if (f.AnalyticActive) AnalyticWorker.Request(f, Hearing.At, sampled);
          }

          if (f.Hrtf && f.Placed && (f.FireLoop || f.Kind == AcousticFilter.Kinds.Other
              || f.Kind == AcousticFilter.Kinds.Voice)) {
            // An area source widens as the listener comes closer; a route's
            // spread counts too, and the base width is the floor.
            float own = !f.LocalizedEvent && f.AreaRadius > 0f
                ? Area.WidthAt(f.AreaRadius, dist) : 0f;
            float extent = Mathf.Max(own, f.RouteSpread);
            f.Width = Mathf.Max(f.BaseWidth, extent);
          }

          // Ambient beds keep their direction; a routed source points at its
          // route point, any other at the source itself.
          if (f.Hrtf && f.Kind != AcousticFilter.Kinds.Ambient) {
            Vector3 rp = f.Routed ? f.RoutePoint : Vector3.zero;
            Vector3 toR = rp - lp;
            // A zero RoutePoint means no route. A route point within 1 cm of the listener also
            // falls back to the source direction.
            bool routed = rp != Vector3.zero && toR.sqrMagnitude > 1e-4f;
            f.SetDirection(routed ? inv * toR.normalized : dir);
          }
        }

        AnalyticWorker.Submit();
      }

      Apply();
      // With no tracked sources nothing is scheduled, and s_pending stays false.
      if (List.Count == 0) return;
      s_jobEar = Hearing.At;

      float time = Time.time;
      // dt is zero on the first run or after the ear moves over 2 m. A zero dt makes the job skip
      // its rate update, so a jump is not read as speed.
      float dt = s_lastAt >= 0f && (Hearing.At - s_lastEar).sqrMagnitude < 4f
          ? time - s_lastAt : 0f;
      s_lastEar = Hearing.At;
      s_lastAt = time;

      var job = new Job {
            Pos = listener.position, Ear = Hearing.At, Dt = dt,
            Dirs = s_dirs, Ears = s_ears, Dop = s_dop
          };
      // ScheduleBatchedJobs starts the workers now instead of at the next sync point.
      s_job = job.ScheduleReadOnly(s_taa, 16);
      JobHandle.ScheduleBatchedJobs();
      s_pending = true;
    }

    struct Job : IJobParallelForTransform {
      public Vector3 Pos;
      public Vector3 Ear;
      public float Dt;
      public NativeArray<Vector4> Dirs, Ears;
      public NativeArray<Vector2> Dop;
      public void Execute(int i, TransformAccess t) {
        if (!t.isValid) return;
        Vector3 p = t.position;
        Dirs[i] = new Vector4(p.x, p.y, p.z, (p - Pos).magnitude);
        // Direction and range to the ear in one pass, off the main thread
        Vector3 toEar = Ear - p;
        float far = toEar.magnitude;
        // A source within 1 cm of the ear falls back to up.
        Vector3 earDir = far > 0.01f ? toEar / far : Vector3.up;
        Ears[i] = new Vector4(earDir.x, earDir.y, earDir.z, far);

        Vector2 state = Dop[i];
        // A negative last range marks a fresh slot. Its first sample only records the range.
        if (state.x >= 0f && Dt > 0.0001f) {
          // For example, 1 m in 0.016 s is 62.5 m/s, clamped to 50.
          float raw = Mathf.Clamp((far - state.x) / Dt, -Doppler.MaxSpeed, Doppler.MaxSpeed);
          // Frame-rate independent smoothing. At Dt = 0.016, alpha = 1 - e^-0.214 ≈ 0.193.
          float alpha = 1f - Mathf.Exp(-Dt / 0.07469f);
          state.y += (raw - state.y) * alpha;
        }
        state.x = far;
        Dop[i] = state;
      }
    }

    internal static float WindCarryDb(float speed, float distance, float exposure,
        float groundSoftness, float receiverHeight, bool windEnabled) {
      // Wind off gives 0 dB, which is a gain of 1.
      if (!windEnabled) return 0f;
      return WindPropagation.Correction(speed, distance, exposure,
          groundSoftness, receiverHeight);
    }

    // Band centres and scratch tables for Ground, used on the main thread only.
    static readonly float[] GroundBands = { 125f, 250f, 500f, 1000f };
    static readonly float[] s_ground = new float[4], s_groundNear = new float[4];

    // Excess ground attenuation at the source's lateral range over that at its
    // minimum distance, in decibels, and the band centre it is weighted to.
    static void Ground(AcousticFilter f, Vector3 source) {
      if (!Plugin.RealDistance.Value || f.Source == null) { f.GroundDipDb = 0f; return; }
      float receiver = Room.GroundReceiverHeight;
      float porous = Room.GroundPorous;
      // The source's height above the ground under the ear, never negative.
      float rise = Mathf.Max(0f, source.y - (Hearing.At.y - receiver));
      Vector3 d = source - Hearing.At;
      d.y = 0f;
      float lateral = d.magnitude;
      float near = Mathf.Max(1f, f.Source.minDistance);
      // No dip within the minimum distance or on near-hard ground. Past this point, lateral > near
      // >= 1.
      if (lateral <= near || porous <= 0.01f) { f.GroundDipDb = 0f; return; }

      GroundTable(rise, receiver, lateral, porous, s_ground);
      GroundTable(rise, receiver, near, porous, s_groundNear);

      float peak = 0f, sum = 0f, weighted = 0f;
      for (int i = 0; i < 4; i++) {
        // The excess is relative to the minimum distance. Bands that lose less there are skipped.
        float excess = s_ground[i] - s_groundNear[i];
        if (excess <= 0f) continue;
        if (excess > peak) peak = excess;
        sum += excess * excess;
        weighted += excess * excess * Mathf.Log(GroundBands[i]);
      }
      f.GroundDipDb = peak;
      // A centre only where some band had excess.
      if (sum > 0f) f.GroundDipHz = Mathf.Exp(weighted / sum);
    }

    // Ground attenuation per octave band across 125-1000 Hz, summed over the
    // source and receiver regions.
    static void GroundTable(float hs, float hr, float dp, float G, float[] o) {
      for (int i = 0; i < 4; i++) o[i] = 0f;
      for (int s = 0; s < 2; s++) {
        float h = s == 0 ? hs : hr;
        // Runs once with the source height and once with the receiver height. env grows with
        // distance: at dp = 50 it is 1 - e^-1 ≈ 0.632.
        float env = 1f - Mathf.Exp(-dp / 50f);
        float g = h * h;
        o[0] += G * (1.5f + (3f * Mathf.Exp(-0.12f * (h - 5f) * (h - 5f)) * env) +
                     (5.7f * Mathf.Exp(-0.09f * g) * (1f - Mathf.Exp(-2.8E-06f * dp * dp))));
        o[1] += G * (1.5f + (8.6f * Mathf.Exp(-0.09f * g) * env));
        o[2] += G * (1.5f + (14f * Mathf.Exp(-0.46f * g) * env));
        o[3] += G * (1.5f + (5f * Mathf.Exp(-0.9f * g) * env));
      }
    }

    // Queued adds and removes; a removal swaps the last slot into its place.
    static void Apply() {
      if (Changed.Count == 0) return;
      if (!s_taa.isCreated) s_taa = new TransformAccessArray(256);
      foreach (AcousticFilter f in Changed) {
        // The reference check skips only true nulls. A destroyed filter gets past it, then fails f
        // != null and is removed.
        if ((object)f == null) continue;
        f.Queued = false;
        bool want = f != null && f.Tracked;
        if (want && f.Slot < 0) {
          f.Slot = List.Count;
          List.Add(f);
          s_taa.Add(f.transform);
          Grow();
          // A range of -1 marks the slot as having no history.
          s_dop[f.Slot] = new Vector2(-1f, 0f);
        } else if (!want && f.Slot >= 0) {
          int zapped = f.Slot, last = List.Count - 1;
          // The swap in s_taa, List and s_dop must match, or the slots drift apart. s_dirs and
          // s_ears need no move, because the next job rewrites them.
          s_taa.RemoveAtSwapBack(zapped);
          AcousticFilter moved = List[last];
          List[zapped] = moved;
          // The moved filter may be destroyed but is still in List, so its Slot is kept right.
          if ((object)moved != null) moved.Slot = zapped;
          s_dop[zapped] = s_dop[last];
          List.RemoveAt(last);
          f.Slot = -1;
          f.Doppler = 1f;
        }
      }
      Changed.Clear();
    }

    /// <summary>
    /// Capacity is a power of two, at least 256. For example, 257 sources give 512. Only s_dop is
    /// copied over; the direction arrays are refilled by the next job.
    /// </summary>
    static void Grow() {
      if (s_dirs.IsCreated && s_dirs.Length >= List.Count) return;
      int cap = Mathf.NextPowerOfTwo(Mathf.Max(256, List.Count));
      NativeArray<Vector2> doppler = new NativeArray<Vector2>(cap, Allocator.Persistent,
          NativeArrayOptions.ClearMemory);
      if (s_dop.IsCreated) {
        NativeArray<Vector2>.Copy(s_dop, doppler, s_dop.Length);
        s_dop.Dispose();
      }
      s_dop = doppler;
      if (s_dirs.IsCreated) { s_dirs.Dispose(); s_ears.Dispose(); }
      s_dirs = new NativeArray<Vector4>(cap, Allocator.Persistent);
      s_ears = new NativeArray<Vector4>(cap, Allocator.Persistent);
    }

    internal static void Idle() { Flush(); Apply(); }

    // Completes any scheduled job, so it never outlives the transforms it
    // was scheduled against.
    internal static void Flush() {
      if (s_pending) { s_job.Complete(); s_pending = false; }
      AnalyticWorker.Flush();
    }

    // Disable / unload: everything back into the not-queued state, so a
    // second Awake neither double-queues nor grows a second NativeArray.
    internal static void Shutdown() {
      Flush();
      // Slot -1 lets a later Want add the filter again.
      foreach (AcousticFilter f in List) if ((object)f != null) f.Slot = -1;
      foreach (AcousticFilter f in Changed) if ((object)f != null) f.Queued = false;
      List.Clear();
      Changed.Clear();
      if (s_taa.isCreated) s_taa.Dispose();
      if (s_dirs.IsCreated) { s_dirs.Dispose(); s_ears.Dispose(); }
      if (s_dop.IsCreated) s_dop.Dispose();
    }
  }
}
