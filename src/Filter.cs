using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElmeLix
{
    /// <summary>
    /// How much processing the current frame allows in total: half a
    /// millisecond from the moment it begins.
    /// </summary>
    internal static class Frame
    {
        /// <summary>
        /// Ticks in half a millisecond: with a 10 MHz clock this is 10,000,000 / 2000 = 5,000
        /// ticks.
        /// </summary>
        private static readonly long Budget = System.Diagnostics.Stopwatch.Frequency / 2000;
        internal static long Until;

        internal static void Begin()
        {
            Until = System.Diagnostics.Stopwatch.GetTimestamp() + Budget;
        }

        /// <summary>
        /// Meaningful only after Begin has set Until for this frame.
        /// </summary>
        internal static bool Over => System.Diagnostics.Stopwatch.GetTimestamp() > Until;
    }

    /// <summary>
    /// How many filters may run, how much the proceeding costs, and the card
    /// that the client shows while it plays.
    /// </summary>
    internal static class Budget
    {
        const float Every = 0.25f;
        static float s_next;
        static readonly List<AcousticFilter> Playing = new List<AcousticFilter>(128);
        static float s_load;
        static int s_on, s_calls, s_hrtfCalls;
        static long s_stamp;
        static float s_perCall;
        static int s_toggles;
        static long s_toggleTicks, s_toggleWorst;

        /// <summary>
        /// Called from an AcousticFilter that is about to run work.
        /// </summary>
        internal static void Note(AcousticFilter f, float dist)
        {
            f.LastDist = dist;
            if (Plugin.DebugLog.Value)
                f.EnsureMeterHistory();
            // InBudget keeps a filter from being added to Playing twice. Step and Clear reset it
            // when they drop the filter.
            if (!f.InBudget)
            {
                f.InBudget = true;
                Playing.Add(f);
            }
            // Cue filters stay listed but never count as active and are not switched on here.
            if (f.Cue)
            {
                f.Active = false;
                return;
            }
            if (!f.enabled) Toggle(f, true);
            // Counts only the change from inactive to active, so repeated calls in one round count
            // once.
            if (!f.Active)
            {
                f.Active = true;
                s_on++;
            }
        }

        /// <summary>
        /// Turns a component on or off. While debug logging is on, every switch
        /// is timed, and the total and the worst in the round are what
        /// <see cref="Toggles"/> reports.
        /// </summary>
        static void Toggle(AcousticFilter f, bool on)
        {
            if (!Plugin.DebugLog.Value) { f.enabled = on; return; }
            long b = System.Diagnostics.Stopwatch.GetTimestamp();
            f.enabled = on;
            long t = System.Diagnostics.Stopwatch.GetTimestamp() - b;
            s_toggles++; s_toggleTicks += t;
            if (t > s_toggleWorst) s_toggleWorst = t;
        }

        internal static string Toggles()
        {
            // A clock frequency is in ticks per second, so a tick is this many
            // milliseconds; the worst is in ticks, so it is converted the same way.
            double ms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            string s = "filters switched " + s_toggles + " times (" + (s_toggleTicks * ms).ToString("F3")
                + " ms total, worst " + (s_toggleWorst * ms).ToString("F3") + " ms)";
            // Each report covers only the switches since the previous one.
            s_toggles = 0; s_toggleTicks = 0; s_toggleWorst = 0;
            return s;
        }

        /// <summary>
        /// Runs every quarter of a second: takes the audio thread's timings,
        /// drops the filters whose sound has stopped, and counts again which
        /// filters have work to do.
        /// </summary>
        internal static void Step(float now)
        {
            // Everything below runs at most once per quarter second of the given time.
            if (now < s_next) return;
            s_next = now + Every;
            AcousticFilter.RefreshOutputFormat();
            bool meter = Plugin.DebugLog.Value;
            if (meter)
            {
                foreach (AcousticFilter f in Playing) { if (f != null) f.EnsureMeterHistory(); }
            }
            AcousticFilter.Meter = meter;
            AcousticFilter.Diagnostics = meter;

            long stamp = System.Diagnostics.Stopwatch.GetTimestamp();
            long ticks = AcousticFilter.TakeTicks(out s_calls, out s_hrtfCalls);
            // Load is audio-thread ticks over clock ticks since the last step, so 25,000 ticks of
            // work over a 2,500,000-tick quarter second is 1%. On the first step there is no
            // earlier stamp, and the load keeps its previous value.
            if (s_stamp != 0 && stamp > s_stamp)
                s_load = (float)ticks / (stamp - s_stamp);
            // Average microseconds per callback: 20,000 ticks at a 10 MHz clock over 4 calls is
            // 2,000 us / 4 = 500 us. With no calls this is zero rather than a division by zero.
            s_perCall = s_calls > 0 ? (float)(ticks * 1e6 / System.Diagnostics.Stopwatch.Frequency / s_calls) : 0f;
            s_stamp = stamp;

            // Walks backwards because removal swaps the last entry into slot i. That entry has
            // already been visited, so none is skipped, but the list's order is not kept.
            for (int i = Playing.Count - 1; i >= 0; i--)
            {
                AcousticFilter f = Playing[i];
                if (f == null || f.Source == null || !f.Source.isPlaying)
                {
                    // Unity's == reports a destroyed component as null, so this reference test
                    // still reaches destroyed filters to clear their flag. The inner test keeps
                    // Active from being written on a destroyed one.
                    if (!ReferenceEquals(f, null))
                    {
                        f.InBudget = false;
                        // Ambient filters keep their Active state when their sound stops.
                        if (f != null && f.Kind != AcousticFilter.Kinds.Ambient) f.Active = false;
                    }
                    Playing[i] = Playing[Playing.Count - 1];
                    Playing.RemoveAt(Playing.Count - 1);
                }
            }
            // Note only ever increments this count, so it is rebuilt here from the filters still
            // playing.
            s_on = 0;
            foreach (AcousticFilter f in Playing)
            {
                // The count follows whether the filter has work to do.
                bool on = !f.Cue && f.NeedsWork;
                f.Active = on;
                if (on) s_on++;
            }
        }

        /// <summary>
        /// The share of a filter's sound that reaches the listener, without
        /// doing any core work: the source's own level and the distance curve.
        /// Cached within a frame.
        /// </summary>
        internal static float Open(AcousticFilter f, int frame)
        {
            // The frame number is the cache key, so a second call in the same frame returns the
            // stored value even if the distance has changed since.
            if (f.OpenFrame == frame) return f.OpenValue;
            f.OpenFrame = frame;
            return f.OpenValue = Open(f);
        }

        internal static float Open(AcousticFilter f)
        {
            AudioSource s = f.Source;
            if (s == null) return 0f;
            float dist = f.LastDist;
            float c = 1f;
            // Sources that are at least half 3D get a distance curve. Others, and any custom
            // rolloff, keep c at 1.
            if (s.spatialBlend >= 0.5f)
            {
                // Logarithmic: minDistance 1 and distance 4 give 0.25. Linear: min 1, max 21 and
                // distance 11 give 10 / 20 = 0.5. The 0.01 floor avoids dividing by zero when min
                // equals max.
                if (s.rolloffMode == AudioRolloffMode.Logarithmic)
                    c = dist <= s.minDistance ? 1f : s.minDistance / dist;
                else if (s.rolloffMode == AudioRolloffMode.Linear)
                    c = Mathf.Clamp01((s.maxDistance - dist) / Mathf.Max(0.01f, s.maxDistance - s.minDistance));
            }
            return c * f.DistanceGain * f.SourceLevel;
        }

        internal static void Clear()
        {
            foreach (AcousticFilter f in Playing)
            {
                // Clearing the flag lets Note add the filter again later.
                if (f != null) f.InBudget = false;
            }
            Playing.Clear();
            s_on = 0;
        }

        static readonly List<KeyValuePair<float, string>> Levels = new List<KeyValuePair<float, string>>();
        internal static string Loudness()
        {
            double sumIn = 0, sumOut = 0;
            Levels.Clear();
            foreach (AcousticFilter f in Playing)
            {
                if (f == null) continue;
                double levelIn, levelOut;
                long samples, drops;
                f.ReadMeterHistory(out levelIn, out levelOut, out samples, out drops);
                f.LastMeterSamples = samples;
                f.LastDroppedMeterPackets = drops;
                if (samples > 0)
                {
                    // The meter values are sums of squared samples, so the root of their mean is
                    // the RMS.
                    f.LastInputRms = (float)Math.Sqrt(Math.Max(0.0, levelIn) / samples);
                    f.LastOutputRms = (float)Math.Sqrt(Math.Max(0.0, levelOut) / samples);
                }
                else f.LastInputRms = f.LastOutputRms = 0f;
                // Filters with no measured input report 0 dB and stay out of the totals and the
                // list.
                if (levelIn <= 1e-9) { f.LastProcessingDb = 0f; continue; }
                sumIn += levelIn;
                sumOut += levelOut;
                // This is a ratio of energies, hence 10 log10: output at a tenth of the input
                // gives -10 dB. The 1e-12 floor keeps silent output finite.
                float db = (float)(10 * Math.Log10(Math.Max(1e-12, levelOut) / levelIn));
                f.LastProcessingDb = db;
                Levels.Add(new KeyValuePair<float, string>(db, f.name + " " + db.ToString("+0.0;-0.0") + " dB at " + f.LastDist.ToString("F0") + " m [" + f.Explain() + "]"));
            }
            if (sumIn <= 1e-9) return "level: nothing measured";
            // Sorted by the size of the change, cut or boost, so the most changed filters come
            // first, and at most six are listed.
            Levels.Sort((a, b) => Math.Abs(b.Key).CompareTo(Math.Abs(a.Key)));
            var sb = new System.Text.StringBuilder("level after processing " + (10 * Math.Log10(sumOut / sumIn)).ToString("+0.0;-0.0") + " dB overall; most changed:");
            for (int i = 0; i < Levels.Count && i < 6; i++) sb.Append(" " + Levels[i].Value + ";");
            return sb.ToString();
        }

        /// <summary>
        /// How many playing, audible sources the engine has made virtual for
        /// lack of voices, and the nearest of them.
        /// </summary>
        private static string Virtual()
        {
            int n = 0;
            float best = float.MaxValue;
            string bestName = "";
            foreach (AcousticFilter f in Playing)
            {
                // Sources under 0.01 volume are not counted.
                if (f == null || f.Source == null || !f.Source.isVirtual || f.Source.volume < 0.01f) continue;
                n++;
                if (f.LastDist < best) { best = f.LastDist; bestName = f.name; }
            }
            return n == 0 ? "none silenced for voices" : n + " silenced for voices (nearest " + bestName + " at " + best.ToString("F0") + " m)";
        }

        internal static string Summary()
        {
            return Virtual() + "; processing " + s_on + " of " + Playing.Count + " playing, audio thread " + (s_load * 100).ToString("F1") + "% in " + s_calls + " callbacks (" + s_hrtfCalls + " with the HRTF), " + s_perCall.ToString("F1") + " us each";
        }
    }

    /// <summary>
    /// Continuous edge sources during motion.
    /// 
    /// A measured snapshot remains valid while its generation still matches, its
    /// source has not moved far, the selected wall plane is effectively unchanged,
    /// and no source/listener footprint cell changed. The remaining heard-point work
    /// is a dot product, two squared distances, and an interpolation. No timer is
    /// created and no operating-system call is made.
    /// </summary>
    internal static class ContinuousEdges
    {
        internal static void Measured(AcousticFilter f, in Occlusion.Block wall,
            Vector3 listener, Vector3 source)
        {
            // Only one hard, non-terrain wall is modelled. Any other blockage drops the model, and
            // with nothing blocking the model is left as it was.
            if (wall.Walls == 1 && !wall.Terrain && wall.Soft <= 0f && wall.HasWall)
            {
                Occlusion.Wall(in wall, out f.EdgeWallGain, out f.EdgeWallCutoff);
                // The wall counts as the same when its normal is within about 8 degrees (dot above
                // 0.99) and its plane is no more than 0.6 m away. The source must also have moved
                // less than 0.15 m, with nothing changed near the wall point since the model's
                // generation.
                bool same = f.EdgeModelValid
                    && Mathf.Abs(Vector3.Dot(f.EdgeWallNormal, wall.NearN)) > 0.99f
                    && Mathf.Abs(Vector3.Dot(wall.NearAt - f.EdgeWallAt, wall.NearN)) < 0.6f
                    && (source - f.EdgeModelSource).sqrMagnitude < 0.15f * 0.15f
                    && !Occlusion.ChangedNear(f.EdgeModelGen, f.EdgeWallAt, f.EdgeWallAt,
                        Corners.Reach);
                // A different wall restarts the model there, and the last heard position no longer
                // applies.
                if (!same) { f.EdgeWallAt = wall.NearAt; f.EdgeWallNormal = wall.NearN; f.EdgePositionKnown = false; }
                f.EdgeModelSource = source;
                f.EdgeModelGen = Occlusion.WorldGen; f.EdgeModelValid = true;
            }
            else if (wall.Walls != 0 || wall.Terrain || wall.Soft > 0f)
                f.EdgeModelValid = false;
        }

        internal static bool EvaluateVolume(AcousticFilter f, Vector3 listener, Vector3 source,
            Vector3[] sampled, int offset, int sampleCount, out float gain, out float cutoff, out Vector3 heard)
        {
            gain = 1f; cutoff = 22000f; heard = source;
            // These are the same source-movement and nearby-change tests as Evaluate. On failure
            // the outputs stay at gain 1, cutoff 22000, heard at the source.
            if (sampleCount <= 0 || !f.EdgeModelValid || f.Records == null
                || (source - f.EdgeModelSource).sqrMagnitude > 0.15f * 0.15f
                || Occlusion.ChangedNear(f.EdgeModelGen, f.EdgeWallAt, f.EdgeWallAt, Corners.Reach))
                return false;
            for (int ri = 0; ri < f.Records.Length; ri++)
            {
                Corners.Record r = f.Records[ri];
                if (r == null || !r.Valid || r.Pending > 0 || Mathf.Abs(Vector3.Dot(r.N, f.EdgeWallNormal)) < 0.99f || !Corners.Covers(r, f.EdgeWallAt, f.EdgeWallNormal)) continue;
                int edgesOnThisPlane = 0, owner = -1;
                for (int i = 0; i < 4; i++) if (r.Has[i]) { edgesOnThisPlane++; owner = i; }
                // Only a record with exactly one edge is used. The first such record that yields a
                // valid path decides the result.
                if (edgesOnThisPlane != 1) continue;
                Vector3 edge = r.Edges[owner];
                Vector3 along = Corners.Dir(r.N, owner);
                float signalSum = 0f, spectralSum = 0f, lengthSum = 0f; bool valid = true;
                float usefulDetour = r.Span + 0.2f;
                // Index -1 stands for the source itself, so sampleCount + 1 positions are
                // averaged.
                for (int i = -1; i < sampleCount; i++)
                {
                    Vector3 s = i < 0 ? source : sampled[offset + i];
                    if (!VolumeFresnel.Transfer(listener, s, r.At, r.N, edge, along,
                            usefulDetour, f.EdgeWallGain, f.EdgeWallCutoff, out float signal, out float spectral, out float segment)) { valid = false; break; }
                    // Signals are summed as energies (squared) and decoded from their mean.
                    signalSum += signal * signal;
                    spectralSum += SpectralPaths.HighEnergy(signal, spectral);
                    lengthSum += segment;
                }
                if (!valid) continue;
                float invCount = 1f / (sampleCount + 1f);
                SpectralPaths.Decode(signalSum * invCount, spectralSum * invCount, out gain, out cutoff);
                float lengths = Mathf.Clamp01(lengthSum * invCount);
                float lengthGain = Corners.LengthGain(listener, edge, source);
                heard = Vector3.Lerp(source, edge, lengths * lengthGain);
                return true;
            }
            return false;
        }

        internal static bool Evaluate(AcousticFilter f, Vector3 listener, Vector3 source)
        {
            if (!f.EdgeModelValid || !f.EdgeCanOverride || !f.Active || !f.Placed || !Plugin.Enabled.Value
                || !Plugin.Occlusion.Value || f.Records == null || f.Source == null || !f.Source.isPlaying) return false;
            // A moved source or a nearby change invalidates the model itself, not just this
            // evaluation.
            if ((source - f.EdgeModelSource).sqrMagnitude > 0.15f * 0.15f
                || Occlusion.ChangedNear(f.EdgeModelGen, f.EdgeWallAt, f.EdgeWallAt, Corners.Reach))
            { f.EdgeModelValid = false; return false; }
            // When listener and source are both within 2 mm of the last evaluation, the values
            // already published still hold.
            if (f.EdgePositionKnown
                && (listener - f.EdgeLastListener).sqrMagnitude < 0.002f * 0.002f
                && (source - f.EdgeLastSource).sqrMagnitude < 0.002f * 0.002f)
                return true;

            Corners.Record wall = null;
            for (int i = 0; i < f.Records.Length; i++)
            {
                Corners.Record r = f.Records[i];
                if (r != null && r.Valid && r.Pending <= 0
                    && Mathf.Abs(Vector3.Dot(r.N, f.EdgeWallNormal)) >= 0.99f
                    && Corners.Covers(r, f.EdgeWallAt, f.EdgeWallNormal)) { wall = r; break; }
            }
            if (wall == null) return false;

            int count = 0, owner = -1;
            for (int i = 0; i < 4; i++)
                if (wall.Has[i]) { count++; owner = i; }
            // Only a wall with a single recorded edge is followed here.
            if (count != 1) return false;

            Vector3 d = source - listener;
            float denominator = Vector3.Dot(d, wall.N);
            // A path almost parallel to the wall never crosses it.
            if (Mathf.Abs(denominator) < 0.0001f) return false;
            float fraction = Vector3.Dot(wall.At - listener, wall.N) / denominator;
            // The crossing must lie strictly between listener and source.
            if (fraction <= 0f || fraction >= 1f) return false;

            FresnelEdge.PathDistances(d.magnitude, fraction, out float d1, out float d2);
            if (d1 <= 0.001f || d2 <= 0.001f) return false;

            Vector3 edge = wall.Edges[owner];
            float along = Vector3.Dot(listener + d * fraction - edge, Corners.Dir(wall.N, owner));
            // Crossings further along the edge than the recorded span plus 0.2 m are outside what
            // the record covers.
            if (Mathf.Abs(along) > wall.Span + 0.2f) return false;

            FresnelEdge.Transfer(along, d1, d2, f.EdgeWallGain, f.EdgeWallCutoff,
                out float signal, out float cutoff, out float lengths);
            Underwater.Apply(ref signal, ref cutoff, f.UnderAmount);

            // Publish the same route data the complete measurement would publish.
            f.AcousticPath = "single-edge-fresnel";
            f.AcousticRouteCount = 1;
            f.AcousticResolvedAt = Time.time;
            f.AcousticGeneration = Occlusion.WorldGen;
            f.EdgeLastListener = listener; f.EdgeLastSource = source; f.EdgePositionKnown = true;

            float lengthGain = Corners.LengthGain(listener, edge, source);
            lengths *= lengthGain;
            f.Routed = lengths > 0.001f;
            f.RoutePoint = Vector3.Lerp(source, edge, lengths);
            f.RouteSpread = 0f;
            if (Plugin.RoomReverb.Value && !f.Source.bypassReverbZones)
            {
                float send = Occlusion.ReverbSend(d.magnitude, signal);
                // The reverb send and the filter target are rewritten only when they move by more
                // than these small margins, so repeated evaluations do not set the same values
                // again.
                if (Mathf.Abs(f.Source.reverbZoneMix - send) > 0.005f) Occlusion.Send(f, send);
            }
            if (Mathf.Abs(f.TargetGain - signal) > 0.0005f || Mathf.Abs(f.TargetCutoff - cutoff) > 1f)
                f.Set(signal, cutoff, false);
            return true;
        }
    }

    /// <summary>
    /// The edges around a wall, found by probes spaced along its plane in
    /// four directions, and the paths that bend round them.
    /// </summary>
    internal static class Corners
    {
        internal const float Spacing = 0.2f;
        internal const float Reach = 5.5f;
        internal const int Dirs = 4;
        internal const int MaxEdges = 8;

        /// <summary>
        /// ceil(5.5 / 0.2) = 28 probes at most per direction.
        /// </summary>
        internal static readonly int MaxProbes = Mathf.CeilToInt(Reach / Spacing);

        internal sealed class Record
        {
            internal bool Valid;
            internal Vector3 At, N;
            internal float Span;
            internal int Gen;
            internal int Pending;
            internal float StartedAt;
            internal int Version;
            internal readonly Vector3[] Edges = new Vector3[Dirs];
            internal readonly bool[] Has = new bool[Dirs];
        }

        internal const int Slots = 2;

        internal struct Walls
        {
            internal bool Near, Far;
            internal Vector3 NearAt, NearN, FarAt, FarN;
            internal float NearGain, FarGain;
        }

        internal static Walls From(in Occlusion.Block b)
        {
            var w = new Walls();
            if (!b.HasWall) return w;
            w.Near = true; w.NearAt = b.NearAt; w.NearN = b.NearN; w.NearGain = b.NearGain;
            // Two wall hits within 0.6 m are taken as the same wall's two
            // faces rather than one wall in front of another.
            if ((b.FarAt - b.NearAt).sqrMagnitude > 0.6f * 0.6f)
            { w.Far = true; w.FarAt = b.FarAt; w.FarN = b.FarN; w.FarGain = b.FarGain; }
            return w;
        }

        /// <summary>
        /// The four directions ninety degrees apart around the wall's normal,
        /// in a frame that every wall with this normal shares.
        /// </summary>
        internal static Vector3 Dir(Vector3 n, int k)
        {
            // Falls back to the right axis when n is within about half a degree of vertical, where
            // the cross product with up vanishes.
            Vector3 a = Vector3.Cross(Vector3.up, n);
            if (a.sqrMagnitude < 1e-4f) a = Vector3.Cross(Vector3.right, n);
            a.Normalize();
            Vector3 b = Vector3.Cross(n, a).normalized;
            // Directions 0 and 1 are opposite, as are 2 and 3.
            switch (k) { case 0: return a; case 1: return -a; case 2: return b; default: return -b; }
        }

        internal static int Probes(Vector3 listener, Vector3 at, Vector3 sound, float wallGain)
        {
            float d1 = Mathf.Max(0.05f, (at - listener).magnitude);
            float d2 = Mathf.Max(0.05f, (sound - at).magnitude);
            // This is the distance along the wall at which the detour round an edge reaches the
            // detour for wallGain, from detour ≈ h² / 2 · (1/d1 + 1/d2). With d1 = d2 = 2 m and a
            // 0.5 m detour, h = 1 m, which gives 5 probes. The 0.05 m floors keep the reciprocals
            // finite.
            float need = Mathf.Sqrt(2f * Diffraction.DetourFor(wallGain) / (1f / d1 + 1f / d2));
            return Mathf.Clamp(Mathf.CeilToInt(Mathf.Min(need, Reach) / Spacing), 1, MaxProbes);
        }

        /// <summary>
        /// The first probe sits one spacing from the wall point, not on it.
        /// </summary>
        internal static Vector3 Probe(Vector3 at, Vector3 dir, int i)
            => at + dir * (Spacing * (i + 1));

        /// <summary>
        /// Whether a record holds this wall's edges: same plane, same point,
        /// and nothing close to it changed since.
        /// </summary>
        internal static bool Covers(Record r, Vector3 at, Vector3 n)
        {
            if (!r.Valid) return false;
            if (Mathf.Abs(Vector3.Dot(r.N, n)) < 0.99f) return false;
            Vector3 ao = at - r.At;
            float along = Vector3.Dot(ao, r.N);
            // The point must lie within 0.6 m of the record's plane and within its span across it.
            if (Mathf.Abs(along) >= 0.6f) return false;
            if ((ao - r.N * along).magnitude > r.Span) return false;
            return !Occlusion.ChangedNear(r.Gen, r.At, r.At, r.Span + 0.6f);
        }

        internal static int Match(Record[] recs, Vector3 at, Vector3 n)
        {
            // Expects at least Slots non-null records and returns the first that covers, or -1.
            for (int i = 0; i < Slots; i++)
                if (Covers(recs[i], at, n)) return i;
            return -1;
        }

        /// <summary>
        /// The shortest detour round any recorded edge that lies behind the
        /// point where the straight path crosses its wall, as a lit edge.
        /// </summary>
        internal static bool Illuminated(Record[] recs, Vector3 listener, Vector3 source, out float gain, out float cutoff)
        {
            gain = 1f; cutoff = 22000f;
            if (recs == null) return false;
            Vector3 d = source - listener;
            float dist = d.magnitude;
            if (dist < 0.1f) return false;
            float delta = float.MaxValue;
            // Entries must not be null.
            foreach (Record r in recs)
            {
                if (!r.Valid || Occlusion.ChangedNear(r.Gen, r.At, r.At, r.Span + 0.6f)) continue;
                float dn = Vector3.Dot(d, r.N);
                if (Mathf.Abs(dn) < 1e-4f) continue;
                float fr = Vector3.Dot(r.At - listener, r.N) / dn;
                if (fr <= 0f || fr >= 1f) continue;
                Vector3 b = listener + d * fr;
                for (int i = 0; i < Dirs; i++)
                {
                    if (!r.Has[i]) continue;
                    Vector3 e = r.Edges[i];
                    Vector3 along = Dir(r.N, i);
                    // Only edges that the crossing point lies at or past, in that edge's
                    // direction, count as lit.
                    if (Vector3.Dot(b - e, along) < 0f) continue;
                    float detour = (e - listener).magnitude + (source - e).magnitude - dist;
                    delta = Mathf.Min(delta, Mathf.Max(0f, detour));
                }
            }
            // If no edge qualified, the outputs stay at gain 1 and cutoff 22000.
            if (delta == float.MaxValue) return false;
            Diffraction.LitEdge(delta, out gain, out cutoff);
            return true;
        }

        /// <summary>
        /// The direct distance from listener to source over the distance of
        /// the path bent through p, at most one.
        /// </summary>
        internal static float LengthGain(Vector3 listener, Vector3 p, Vector3 sound)
        {
            float direct = (sound - listener).magnitude;
            float bent = (p - listener).magnitude + (sound - p).magnitude;
            // A straight 4 m path bent to 5 m gives 0.8. The 0.01 m floor keeps a zero-length bend
            // from dividing by zero.
            return Mathf.Min(1f, direct / Mathf.Max(0.01f, bent));
        }
    }

    /// <summary>
    /// Main-thread timings taken while debug logging is on, reported and
    /// cleared together.
    /// </summary>
    internal static class Cost
    {
        internal struct Stat
        {
            internal long Total;
            internal long Worst;
            internal int Calls;
            internal bool WorstGc;
        }

        internal static Stat Tick, Scan, Sound, Measure, Batch, Recheck, Follow, Dirs, Rays, Rest, Budget;

        internal static long Start()
        {
            // Zero marks "not timing". Add and AddTick ignore it, so timing costs nothing with
            // logging off.
            if (!Plugin.DebugLog.Value) return 0;
            return System.Diagnostics.Stopwatch.GetTimestamp();
        }

        internal static void Add(ref Stat s, long start)
        {
            if (start == 0) return;
            long t = System.Diagnostics.Stopwatch.GetTimestamp() - start;
            s.Total += t;
            s.Calls++;
            if (t > s.Worst) s.Worst = t;
        }

        internal static void AddTicks(ref Stat s, long t)
        {
            s.Total += t;
            s.Calls++;
            if (t > s.Worst) s.Worst = t;
        }

        internal static void AddTick(long start, int gcBefore)
        {
            if (start == 0) return;
            long t = System.Diagnostics.Stopwatch.GetTimestamp() - start;
            Tick.Total += t;
            Tick.Calls++;
            if (t > Tick.Worst)
            {
                Tick.Worst = t;
                // Records whether a generation-0 collection happened, for the worst tick only.
                Tick.WorstGc = GC.CollectionCount(0) != gcBefore;
            }
        }

        static string Ms(long ticks)
        {
            return (ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("F3");
        }

        internal static string Report()
        {
            string s = "main thread: room ticks " + Tick.Calls + " (" + Ms(Tick.Total) + " ms total, worst " + Ms(Tick.Worst) + " ms"
                + (Tick.WorstGc ? ", the garbage collector ran in it" : "")
                + "), zone scans " + Scan.Calls + " (worst " + Ms(Scan.Worst) + " ms), sound checks " + Sound.Calls
                + " (" + Ms(Sound.Total) + " ms total, worst " + Ms(Sound.Worst) + " ms); worst per part: measure " + Ms(Measure.Worst)
                + ", batch " + Ms(Batch.Worst) + ", rechecks " + Ms(Recheck.Worst) + ", following " + Ms(Follow.Worst)
                + ", directions " + Ms(Dirs.Worst) + ", waiting for ray jobs " + Ms(Rays.Worst) + ", budget " + Ms(Budget.Worst)
                + ", the rest " + Ms(Rest.Worst) + " ms";
            // Reporting clears every stat, so each report covers only the time since the last.
            Tick = Scan = Sound = Measure = Batch = Recheck = Follow = Dirs = Rays = Rest = Budget = default(Stat);
            return s;
        }
    }

    /// <summary>
    /// Counts of room ray work, reported and cleared together.
    /// </summary>
    internal static class RoomStats
    {
        internal static int Scheduled;
        internal static int Skipped;
        internal static int Invalidated;

        internal static string Summary()
        {
            string s = "room rays scheduled " + Scheduled + ", stationary skips " + Skipped + ", geometry invalidations " + Invalidated;
            Scheduled = Skipped = Invalidated = 0;
            return s;
        }
    }

    internal static class Diffraction
    {
        const float Max = 50f;
        const int Entries = 1001;
        const float Step = 0.05f;
        static readonly float[] Gains = new float[Entries], MidEnergies = new float[Entries];

        /// <summary>
        /// The 1001 entries at 0.05 m cover detours from 0 to 50 m. Gains holds 125 Hz amplitudes
        /// (loss / 20) and MidEnergies holds 2 kHz energies (loss / 10). Because Loss only grows
        /// with the detour, both fall as it grows, which DetourFor relies on.
        /// </summary>
        static Diffraction()
        {
            for (int i = 0; i < Entries; i++)
            {
                float d = i * Step;
                const float cap = 20f;
                float loss = Loss(d, 125f);
                Gains[i] = Mathf.Pow(10f, -loss / cap);
                // The energy at 2 kHz for the same detour.
                MidEnergies[i] = Mathf.Pow(10f, -Loss(d, 2000f) / 10f);
            }
        }
        const float Cap = 20f;  // The most attenuation an edge gives, in dB.
        const float Sound = 343f;

        /// <summary>
        /// How much a sound of a given frequency is lost behind an edge whose
        /// path is delta metres longer than the direct one:
        /// 5 + 20 log10(sqrt(2 pi N) / tanh(sqrt(2 pi N))), where N is the
        /// Fresnel number 2 delta f / c; 5 with no detour, never more than Cap.
        /// </summary>
        internal static float Loss(float delta, float f)
        {
            // Example: a 0.343 m detour at 125 Hz gives N = 0.25, sqrt(2πN) ≈ 1.25, and a loss of
            // about 8.4 dB.
            float v = 2f * delta * f / Sound;
            if (v <= 1e-6f) return 5f;
            float param = Mathf.Sqrt(2f * Mathf.PI * v);
            return Mathf.Min(Cap, 5f + Cap * Mathf.Log10(param / (float)Math.Tanh(param)));
        }

        internal static bool RoundObstacle(Bounds b, Vector3 listener, Vector3 sound, out float gain, out float cutoff)
        {
            gain = 1f; cutoff = 22000f;
            // A listener or sound inside the box gets no obstacle response.
            if (b.Contains(listener) || b.Contains(sound)) return false;
            Vector3 d = sound - listener;
            float len2 = d.sqrMagnitude;
            if (len2 < 1e-4f) return false;
            // p is the point on the segment nearest the box centre, and across is the horizontal
            // direction perpendicular to the path.
            Vector3 p = listener + d * Mathf.Clamp01(Vector3.Dot(b.center - listener, d) / len2);
            Vector3 across = Vector3.Cross(Vector3.up, d);
            across = across.sqrMagnitude > 1e-6f ? across.normalized : Vector3.right;
            float spread = Mathf.Abs(b.extents.x * across.x) + Mathf.Abs(b.extents.z * across.z);
            float off = Vector3.Dot(b.center - p, across);
            float direct = Mathf.Sqrt(len2);
            float pathLow = 0f, pathMid = 0f;
            // Three paths, over the top and round either side, with their energies summed rather
            // than averaged.
            for (int i = 0; i < 3; i++)
            {
                Vector3 top = i == 0
                    ? new Vector3(p.x, Mathf.Max(p.y, b.max.y), p.z)
                    : p + across * (i == 1 ? off + spread : off - spread);
                float delta = Mathf.Max(0f, (top - listener).magnitude + (sound - top).magnitude - direct);
                float lowLoss = Loss(delta, 125f), midLoss = Loss(delta, 2000f);
                pathLow += Mathf.Pow(10f, -lowLoss / 10f);
                pathMid += Mathf.Pow(10f, -midLoss / 10f);
            }
            SpectralPaths.Decode(pathLow, pathMid, out gain, out cutoff);
            return true;
        }

        /// <summary>
        /// Sound through a round hole of the given radius in a wall facing
        /// along <paramref name="facing"/>: the detour round the rim point on
        /// the side where the straight path crosses the wall's plane, lit when
        /// that crossing lies inside the hole and in shadow otherwise.
        /// </summary>
        internal static void Opening(Vector3 listener, Vector3 middle, Vector3 facing, float radius,
            Vector3 sound, out float gain, out float cutoff)
        {
            Vector3 rel = sound - listener;
            float depth = Vector3.Dot(rel, facing);
            float middleDepth = Vector3.Dot(middle - listener, facing);
            // Bearing is where the straight path crosses the wall's plane, relative to the middle.
            // When the source is not ahead along facing, the source itself is used.
            Vector3 bearing = depth > 1e-4f ? Vector3.Lerp(listener, sound, Mathf.Clamp01(middleDepth / depth)) - middle : sound - middle;
            Vector3 side = Vector3.ProjectOnPlane(bearing, facing);
            float offset = side.magnitude;

            Vector3 sideDir = offset > 1e-4f ? side / offset : Vector3.ProjectOnPlane(Vector3.up, facing);
            // When facing is within 30 degrees of vertical the projected up is too short, so
            // another perpendicular is taken.
            if (sideDir.sqrMagnitude < 0.25f) sideDir = Vector3.Cross(facing, Vector3.right);
            sideDir.Normalize();
            Vector3 tip = middle + sideDir * radius;
            float direct = rel.magnitude;
            float delta = Mathf.Max(0f, (tip - listener).magnitude + (sound - tip).magnitude - direct);
            // Lit needs the source beyond the hole's plane and the crossing inside the radius.
            bool lit = depth > 1e-4f && middleDepth < depth && offset <= radius;
            float lowLoss = lit ? Lit(delta, 125f) : Loss(delta, 125f);
            float midLoss = lit ? Lit(delta, 2000f) : Loss(delta, 2000f);
            SpectralPaths.Decode(Mathf.Pow(10f, -lowLoss / 10f), Mathf.Pow(10f, -midLoss / 10f), out gain, out cutoff);
        }

        /// <summary>
        /// The loss of an edge that is lit: 5 dB at no detour, falling with
        /// the Fresnel number and nothing at all from a Fresnel number of 0.2
        /// up; never below zero.
        /// </summary>
        static float Lit(float delta, float f)
        {
            const float cap = 20f;
            float v = 2f * delta * f / Sound;
            // Stopping at N = 0.2 keeps sqrt(2πN) below about 1.12, short of π/2 where tan becomes
            // infinite. Near the cutoff the formula dips just under zero, hence the floor.
            if (v >= 0.2f) return 0f;
            if (v <= 1e-6f) return 5f;
            float param = Mathf.Sqrt(2f * Mathf.PI * v);
            return Mathf.Max(0f, 5f + cap * Mathf.Log10(param / Mathf.Tan(param)));
        }

        /// <summary>A lit bent path at 125 Hz and 2 kHz, as a gain and a cutoff.</summary>
        internal static void LitEdge(float detour, out float gain, out float cutoff)
        {
            float low = Lit(detour, 125f);
            float mid = Lit(detour, 2000f);
            SpectralPaths.Decode(Mathf.Pow(10f, -low / 10f), Mathf.Pow(10f, -mid / 10f), out gain, out cutoff);
        }

        internal static float DetourFor(float gain)
        {
            int lo = 0, hi = Gains.Length;
            while (lo < hi)
            {
                int m = (lo + hi) / 2;
                if (Gains[m] <= gain) hi = m; else lo = m + 1;
            }
            // Finds the first detour whose gain is at or below the target. A target above the
            // zero-detour gain (about 0.56) gives 0, and one below the capped gain of 0.1 is never
            // reached and gives 50 m.
            return lo >= Gains.Length ? Max : lo * Step;
        }

        internal static void RoundDetour(float delta, out float gain, out float cutoff)
        {
            float x = Mathf.Clamp(delta, 0f, Max) / Step;
            // Capped at the second-to-last index so i + 1 stays in the table. A 50 m detour gives
            // i = 999 with f = 1.
            int i = Mathf.Min((int)x, Gains.Length - 2);
            float f = x - i;
            gain = Mathf.Lerp(Gains[i], Gains[i + 1], f);
            float mid = Mathf.Lerp(MidEnergies[i], MidEnergies[i + 1], f);
            // Squaring turns the interpolated amplitude into an energy for Decode.
            SpectralPaths.Decode(gain * gain, mid, out gain, out cutoff);
        }

        /// <summary>
        /// The response of a path from the listener to the source bent round
        /// an edge point.
        /// </summary>
        internal static void Round(Vector3 listener, Vector3 edge, Vector3 sound, out float gain, out float cutoff)
        {
            RoundDetour((edge - listener).magnitude + (sound - edge).magnitude
                - (sound - listener).magnitude, out gain, out cutoff);
        }
    }
}
