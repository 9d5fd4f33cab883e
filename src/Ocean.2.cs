using HarmonyLib;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;

namespace ElmeLix;

// The game's ocean ambience gets a place: the ground around the listener
// is scanned, and the ocean source is moved toward the open water nearby.
[HarmonyPatch(typeof(AudioMan), nameof(AudioMan.UpdateOceanAmbiance))]
internal static class Ocean
{
  private const int Dirs = 16;
  private static readonly float[] Radii = { 10f, 20f, 35f, 55f, 80f, 110f };

  // 96 probes in one parallel batch (up to 110 m out).
  private static NativeArray<RaycastCommand> s_cmds;
  private static NativeArray<RaycastHit> s_hits;
  private static JobHandle s_job;
  private static bool s_pending;
  private static bool s_have;
  private static float s_next;

  // They scan the whole shore ring; redoing them while standing still
  // changes nothing, so they're skipped until you've moved or it's old.
  private static float s_lastCast;
  private static Vector3 s_lastCastPosition;
  private static bool s_everCast;

  private static void Postfix(AudioMan __instance)
  {
    AudioSource src = Source(__instance);
    if (!Plugin.Enabled.Value || src == null) { Shutdown(); return; }

    var listener = __instance.GetActiveAudioListener();
    if (listener == null || !ZoneSystem.instance) return;

    // Last second's results drive this second's placement.
    if (s_pending) { s_job.Complete(); s_pending = false; Read(); }

    float now = Time.time;
    if (now >= s_next)
    {
      s_next = now + 1f;
      bool audible = src.isPlaying && src.volume > 0.001f;

      // A ring of 96 rays every second, standing in the same spot, for
      // a placement that can't have changed. Rescan only when you've
      // walked somewhere new (or it's gone stale); the placement tracks
      // that every frame anyway.
      bool moved = !s_everCast
        || (listener.transform.position - s_lastCastPosition).sqrMagnitude > 1.5f * 1.5f;
      // The 4 s age limit rescans a listener who stays put, so a shore that changes around them is
      // still picked up, just less often.
      if (audible && (moved || now - s_lastCast >= 4f))
      {
        Cast(listener.transform.position);
        s_lastCast = now;
        s_lastCastPosition = listener.transform.position;
        s_everCast = true;
      }
      else s_skippedStationary++;

      // Filtering is only queued while a result exists and the ocean is audible; a silent source
      // does no acoustic work.
      if (s_have && audible)
      {
        var a = src.GetComponent<AcousticFilter>()
          ?? src.gameObject.AddComponent<AcousticFilter>();
        a.Kind = AcousticFilter.Kinds.Ocean;
        a.Placed = true;

        bool h = Plugin.Hrtf.Value;
        // Panning is taken from the source's spread before HRTF is switched on, so the filter
        // starts from the game's own stereo width.
        if (h) a.TakePanning(src.spread);
        a.Hrtf = h;

        Budget.Note(a, (src.transform.position - listener.transform.position).magnitude);
        Batch.Enqueue(a, src.transform.position, false, false);
      }
    }

    // The glide runs every frame, not just once a second, so the source keeps closing in on the
    // last pooled shore point between scans.
    if (s_have)
    {
      // Fast enough to track a moving shore, slow enough not to zip.
      src.transform.position = Vector3.Lerp(
        src.transform.position, s_point, Follow);
    }
  }

  private const float Interval = 1f;

  private const float Wet = 0.3f;       // a point counts as land down to this far below the water line
  private const float Surf = 1f;        // height of the placed source above the water
  private const int Height = 300;       // start above any terrain
  private const float Follow = 0.05f;   // share of the way covered each update

  private static void Cast(Vector3 from)
  {
    if (!s_cmds.IsCreated)
    {
      // Allocated once and kept for the plugin's lifetime; only Dispose releases them, so Shutdown
      // can run repeatedly without reallocating.
      s_cmds = new NativeArray<RaycastCommand>(Dirs * Radii.Length, Allocator.Persistent);
      s_hits = new NativeArray<RaycastHit>(Dirs * Radii.Length, Allocator.Persistent);
    }
    // A mask of zero means not yet looked up; the lookup runs on the first cast.
    if (s_mask == 0) s_mask = LayerMask.GetMask("terrain"); // geometry isn't wanted

    // Every probe in every direction, one batch.
    s_from = from;
    var qp = new QueryParameters(
      s_mask,
      false,
      QueryTriggerInteraction.Ignore);
    // Rays start 300 m above the water line and reach 600 m, so they cover terrain from 300 m
    // above the sea down to 300 m below it.
    float top = ZoneSystem.instance.m_waterLevel + Height;
    int i = 0;
    for (int d = 0; d < Dirs; d++)
    {
      // Sixteen directions sit 22.5 degrees apart, starting along +x.
      float a = d * Mathf.PI * 2f / Dirs;
      var v = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
      foreach (float r in Radii)
      {
        Vector3 p = from + v * r;
        s_cmds[i++] = new RaycastCommand(new Vector3(p.x, top, p.z), Vector3.down, qp, Height * 2);
      }
    }
    // Commands are stored direction by direction, six radii each, so Read finds direction d at d *
    // Radii.Length + r.
    s_job = RaycastCommand.ScheduleBatch(s_cmds, s_hits, Dirs, 1, default(JobHandle));
    JobHandle.ScheduleBatchedJobs(); // start on the workers now
    s_pending = true;
  }

  private static void Read()
  {
    // Without a ZoneSystem a water level of 30 is assumed.
    float sea = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
    // Every direction, each weighted by 1/d², all pooled into a single
    // shared surf estimate.
    Vector3 pooled = Vector3.zero;
    float pooledWeight = 0f;

    for (int d = 0; d < Dirs; d++)
    {
      for (int r = 0; r < Radii.Length; r++)
      {
        var h = s_hits[d * Radii.Length + r];
        // The first probe going out that comes down under water marks
        // where the sea starts in this direction.
        if (h.collider == null || h.point.y > sea - Wet) continue;

        // Example: water first found at 10 m weighs 0.01, at 110 m about 0.00008, so a near shore
        // outweighs a far one more than a hundredfold.
        float w = 1f / (Radii[r] * Radii[r]); // nearer water counts more
        pooled += new Vector3(h.point.x, sea + Surf, h.point.z) * w;
        pooledWeight += w;
        // Only the nearest underwater probe per direction counts; a direction with no hit below
        // water adds nothing.
        break;
      }
    }

    // One point for the whole set: average the shore in every
    // direction at once.
    s_have = pooledWeight > 0f;
    if (s_have) s_point = pooled / pooledWeight;
  }

  internal static void Shutdown()
  {
    // A scheduled job has to finish before its buffers may be released.
    if (s_pending) { s_job.Complete(); s_pending = false; }
    s_have = false;
    s_everCast = false;
    // Zeroing s_next lets the next enabled update scan straight away.
    s_next = 0f;
  }
  internal static void Dispose() { Shutdown(); if (s_cmds.IsCreated) { s_cmds.Dispose(); s_hits.Dispose(); } }

  internal static string Summary()
  {
    string s = s_have
      ? $"sea heard from {(s_point - s_from).magnitude:F0} m" : "no sea near";
    if (Plugin.DebugLog.Value) s += $" (shore scans skipped {s_skippedStationary})";
    // The skip count restarts with each summary, so it covers only the span since the previous
    // one.
    s_skippedStationary = 0;

    return s;
  }

  private static int s_skippedStationary;

  private static Vector3 s_from, s_point;
  private static int s_mask;

  private static readonly AccessTools.FieldRef<AudioMan, AudioSource> Source =
    AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_oceanAmbientSource");
}
