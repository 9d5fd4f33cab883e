/*
 * Finds openings around a listener from a fan of raycasts, and adds an inactive AcousticFilter to
 * sound assets when the network scene wakes. Portals.Find groups rays that point level or upward
 * and hit nothing into clusters linked by a nearest-neighbour table, and turns each cluster into a
 * portal with a direction, distance and share of upward rays. It refills the shared List, which
 * Bend, LengthGain, Openness and Summary then read, so Find must run first for the current
 * listener. Prefabs hooks ZNetScene.Awake to attach the filter to prefab sources.
 */
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    internal static class Portals
    {
        internal const int Routes = 2;
        private const int Neighbours = 6;
        /// <summary>
        /// Below this enclosure Find leaves List empty, so open ground yields no portals.
        /// </summary>
        private const float MinEnclosure = 0.35f;

        internal struct Portal { public Vector3 Point, Dir; public float Share, Dist; }

        internal static readonly List<Portal> List = new List<Portal>(4);

        /// <summary>
        /// Shared scratch buffers that Find reuses on every call; their size of 64 caps how many
        /// ray directions Find can index.
        /// </summary>
        private static readonly bool[] Escaped = new bool[64];
        private static readonly int[] Label = new int[64], Stack = new int[64];
        private static readonly List<Portal> Found = new List<Portal>(16);

        internal static float Bend(Portal p, Vector3 sound)
        {
            // Ranges from 0 to 0.6: a sound straight along the portal direction gives 0, one at
            // right angles gives 0.3, and one behind gives 0.6.
            return 0.3f * (1f - Vector3.Dot(p.Dir, (sound - p.Point).normalized));
        }

        /// <summary>
        /// Built from the directions of the first Find call and reused for every later call.
        /// </summary>
        private static int[][] s_nb;

        internal static void Find(Vector3 from, Vector3[] dirs, Unity.Collections.NativeArray<RaycastHit> hits, float enclosure, float meanPath)
        {
            List.Clear();
            if (enclosure < MinEnclosure) return;
            int n = dirs.Length;
            if (s_nb == null) s_nb = BuildNeighbours(dirs);
            int upward = 0;
            for (int i = 0; i < n; i++)
            {
                // The small negative tolerance still counts near-horizontal rays as upward.
                bool up = dirs[i].y > -0.05f;
                if (up) upward++;
                Escaped[i] = up && hits[i].collider == null;
                Label[i] = -1;
            }
            Found.Clear();
            for (int start = 0; start < n; start++)
            {
                if (!Escaped[start] || Label[start] >= 0) continue;
                int sp = 0, count = 0, wallN = 0; float wallD = 0f; Vector3 acc = Vector3.zero;
                // Each ray is labelled before it is pushed, so it enters the stack at most once
                // and the stack never grows beyond n.
                Label[Stack[sp++] = start] = start;
                while (sp > 0)
                {
                    int r = Stack[--sp]; count++; acc += dirs[r];
                    foreach (int nb in s_nb[r])
                    {
                        // Neighbours that did not escape but hit a collider form the rim of the
                        // opening; their mean hit distance becomes the portal distance.
                        if (Escaped[nb])
                        {
                            if (Label[nb] < 0) { Label[nb] = start; Stack[sp++] = nb; }
                        }
                        else if (hits[nb].collider != null) { wallD += hits[nb].distance; wallN++; }
                    }
                }
                Vector3 dir = acc.normalized;
                // With no rim hits, the caller's mean path length stands in for the distance.
                float dist = wallN > 0 ? wallD / wallN : meanPath;
                // Share is the cluster's fraction of upward rays, e.g. 5 of 20 upward rays gives
                // 0.25.
                Found.Add(new Portal { Dir = dir, Dist = dist, Point = from + dir * dist, Share = (float)count / Mathf.Max(1, upward) });
            }
            Found.Sort((a, b) => b.Share.CompareTo(a.Share));
            // Found is sorted by share in descending order, so this keeps at most the four largest
            // openings.
            for (int i = 0; i < Found.Count && i < 4; i++) List.Add(Found[i]);
        }

        internal static float LengthGain(Vector3 listener, Portal p, Vector3 sound)
        {
            float direct = (sound - listener).magnitude;
            float via = (p.Point - listener).magnitude + (sound - p.Point).magnitude;
            // For example, a direct path of 10 m against a route of 12.5 m through the portal
            // gives 0.8, and very long detours stop at 0.35.
            return Mathf.Clamp(direct / Mathf.Max(0.01f, via), 0.35f, 1f);
        }

        internal static float Openness(out Vector3 dir)
        {
            float o = 0f; dir = Vector3.zero;
            // Closer portals weigh more: a share of 0.2 at 3 m gives a weight of 0.1, and with
            // only that portal the result is 0.25.
            foreach (var p in List) { float w = p.Share / (1f + p.Dist / 3f); o += w; dir += p.Dir * w; }
            if (dir.sqrMagnitude > 1e-6f) dir.Normalize();
            return Mathf.Clamp01(o * 2.5f);
        }

        internal static string Summary()
        {
            if (List.Count == 0) return "openings none";
            var s = new System.Text.StringBuilder("openings");
            foreach (var p in List) s.Append(" ").Append(p.Share.ToString("P0")).Append(" at ").Append(p.Dist.ToString("F1")).Append(" m");
            return s.ToString();
        }

        private static int[][] BuildNeighbours(Vector3[] dirs)
        {
            var all = new int[dirs.Length][];
            var order = new System.Collections.Generic.List<int>(dirs.Length);
            for (int i = 0; i < dirs.Length; i++)
            {
                order.Clear();
                for (int j = 0; j < dirs.Length; j++) if (j != i) order.Add(j);
                Vector3 d = dirs[i];
                // Sorts by descending dot product, so the most closely aligned directions come
                // first; taking six needs at least seven directions.
                order.Sort((a, b) => Vector3.Dot(dirs[b], d).CompareTo(Vector3.Dot(dirs[a], d)));
                all[i] = order.GetRange(0, 6).ToArray();
            }
            return all;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class Prefabs
    {
        private static bool s_done;

        private static void Postfix()
        {
            // Runs once per process; while the plugin is disabled s_done stays false, so a later
            // Awake can still apply it.
            if (s_done || !Plugin.Enabled.Value) return;
            s_done = true;
            long t0 = Stopwatch.GetTimestamp();
            int zsfx = 0, other = 0;
            foreach (ZSFX z in Resources.FindObjectsOfTypeAll<ZSFX>())
            {
                // Objects outside any valid scene are assets such as prefabs, so only those are
                // changed.
                if (z == null || z.gameObject.scene.IsValid()) continue;
                if (z.GetComponent<AudioSource>() == null || z.GetComponent<AcousticFilter>() != null) continue;
                // Added inactive; the filter only starts working once Active is set elsewhere.
                z.gameObject.AddComponent<AcousticFilter>().Active = false;
                zsfx++;
            }
            var mixer = AudioMan.instance;
            foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                // Only mostly 3D sources are kept, and any routed to the GUI mixer group are
                // skipped.
                if (s == null || s.gameObject.scene.IsValid() || s.spatialBlend < 0.5f) continue;
                if (mixer != null && mixer.m_guiMixer != null && s.outputAudioMixerGroup == mixer.m_guiMixer) continue;
                if (s.GetComponent<ZSFX>() != null || s.GetComponent<AcousticFilter>() != null) continue;
                s.gameObject.AddComponent<AcousticFilter>().Active = false;
                other++;
            }
            // Converts Stopwatch ticks to milliseconds.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            Plugin.Log.LogInfo("[acoustics] filter added to " + zsfx + " sound prefabs and " + other + " other placed sources in " + ms.ToString("F1") + " ms");
        }
    }
}
