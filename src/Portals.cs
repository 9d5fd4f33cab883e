using System.Collections.Generic;
using UnityEngine;

namespace ElmeLix
{
    // The openings a room has: the rays that escaped the room, grouped into connected patches
    // over the neighbour graph of the ray directions. Each patch becomes one opening, with its
    // direction, the share of the upward rays it holds, the mean distance of the walls around
    // it and a radius from the solid angle it covers.
    internal static class Portals
    {
        internal struct Portal { internal Vector3 Point, Dir; internal float Share, Dist, Radius; }

        /// <summary>
        /// Holds at most Routes openings, widest first.
        /// </summary>
        internal static readonly List<Portal> List = new List<Portal>(Routes);

        /// <summary>
        /// Assumes 64 grid rays, and the 64-entry arrays below bound dirs.Length to 64.
        /// </summary>
        private const float RaySolidAngle = 4f * Mathf.PI / 64f; // each grid ray stands for the same patch of the sphere

        internal static void Find(Vector3 from, Vector3[] dirs, float enclosure, float meanPath)
        {
            List.Clear();
            int all = dirs.Length;
            // The neighbour map comes from the first direction list seen. Later calls are expected
            // to pass the same directions.
            if (s_nb == null) s_nb = BuildNeighbours(dirs);
            int upward = 0;
            for (int i = 0; i < all; i++)
            {
                // Rays slightly below horizontal (y > -0.05) still count as upward. Their count is
                // the denominator of every Share.
                bool up = dirs[i].y > -0.05f;
                if (up) upward++;
                Escaped[i] = up && Room.Out(i) && Room.PortalEvidence(i);
                Label[i] = -1;
            }
            Found.Clear();
            for (int root = 0; root < all; root++)
                if (Escaped[root] && Label[root] < 0)
                {
                    int top = 0, rays = 0, ring = 0;
                    float length = 0f;
                    Vector3 axis = Vector3.zero;
                    // Label holds each ray's patch root, or -1 if unvisited. Each ray is pushed at
                    // most once, so the stack can't exceed 64.
                    Stack[top++] = root; Label[root] = root;
                    while (top > 0)
                    {
                        int i = Stack[--top];
                        rays++; axis += dirs[i];
                        foreach (int j in s_nb[i])
                        {
                            // A hit ray that borders several escaped rays adds its distance once
                            // for each of them.
                            if (Escaped[j]) { if (Label[j] < 0) { Label[j] = root; Stack[top++] = j; } }
                            else if (Room.Hit[j]) { length += Room.Dist[j]; ring++; }
                        }
                    }
                    Vector3 dir = axis.normalized;
                    // 1 − Ω/2π is the cosine of the half-angle of a cone of solid angle Ω, so the
                    // radius below is dist × tan of that angle. With 8 rays the value is 0.75 and
                    // the radius about 0.88 × dist. At 32 rays it falls to 0 and the 4× cap
                    // applies.
                    float dist = ring > 0 ? length / ring : meanPath, cos = Mathf.Clamp(1f - rays * RaySolidAngle / (2f * Mathf.PI), -1f, 1f);
                    // The opening's radius from the cone it covers, projected out to the walls around it and capped at four times their distance.
                    float radius = cos <= 0f ? dist * 4f : dist * Mathf.Min(4f, Mathf.Sqrt(1f - cos * cos) / Mathf.Max(1e-6f, cos));
                    // The Max(1) keeps Share finite when no ray is upward.
                    Found.Add(new Portal { Dir = dir, Dist = dist, Point = from + dir * dist, Share = (float)rays / Mathf.Max(1, upward), Radius = radius });
                }
            Found.Sort((a, b) => b.Share.CompareTo(a.Share));
            for (int i = 0; i < Found.Count && i < Routes; i++) List.Add(Found[i]);
        }

        internal const int Routes = 4; // the widest openings kept
        private const int Neighbours = 6;

        private static int[][] s_nb; // each direction's neighbours, built once (nearest first, edges kept if either end named it)

        // The neighbour map, built from the first direction list asked for.
        internal static int[][] NeighboursOf(Vector3[] dirs) { if (s_nb == null) s_nb = BuildNeighbours(dirs); return s_nb; }

        private static readonly bool[] Escaped = new bool[64];
        private static readonly int[] Label = new int[64], Stack = new int[64];
        private static readonly List<Portal> Found = new List<Portal>(Routes * 4);

        /// <summary>
        /// Links each direction to its 6 nearest by dot product, breaking ties by index so the
        /// result is deterministic. Edges are made symmetric, so a direction can end up with more
        /// than 6 neighbours.
        /// </summary>
        private static int[][] BuildNeighbours(Vector3[] dirs)
        {
            int n = dirs.Length;
            bool[,] edge = new bool[n, n];
            var near = new List<int>(n);
            for (int i = 0; i < n; i++)
            {
                near.Clear();
                for (int j = 0; j < n; j++) if (j != i) near.Add(j);
                Vector3 d = dirs[i];
                near.Sort((a, b) => { int t = Vector3.Dot(dirs[b], d).CompareTo(Vector3.Dot(dirs[a], d)); return t != 0 ? t : a.CompareTo(b); });
                int w = Mathf.Min(Neighbours, near.Count);
                for (int k = 0; k < w; k++) edge[near[k], i] = edge[i, near[k]] = true;
            }
            int[][] result = new int[n][];
            for (int i = 0; i < n; i++)
            {
                near.Clear();
                for (int j = 0; j < n; j++) if (edge[i, j]) near.Add(j);
                result[i] = near.ToArray();
            }
            return result;
        }

        // How much of the direct stretch to the sound the way through this opening keeps: the
        // direct distance over the distance by way of the opening, at most 1.
        internal static float LengthGain(Vector3 listener, Portal p, Vector3 sound)
        {
            float direct = (sound - listener).magnitude;
            float path = (p.Point - listener).magnitude + (sound - p.Point).magnitude;
            // With 10 m direct and 5 + 8 m through the opening, the gain is 10/13 ≈ 0.77. The 0.01
            // floor avoids dividing by zero.
            return Mathf.Min(1f, direct / Mathf.Max(0.01f, path));
        }

        internal static string Summary()
        {
            if (List.Count == 0) return "openings none";
            var s = new System.Text.StringBuilder("openings");
            foreach (var p in List) s.Append(" ").Append(p.Share.ToString("P0")).Append(" at ").Append(p.Dist.ToString("F1")).Append(" m");
            return s.ToString();
        }
    }
}
