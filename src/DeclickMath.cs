/*
 * Removes short clicks from a float sample array by finding spots whose local high-frequency
 * detail rises well above the running median around them and blending a smoothed copy over each.
 * DeclickMath checks each candidate against cached decaying cosine and sine click shapes for the
 * sample rate. It patches accepted ones with ever wider smoothing until they stop standing out,
 * for up to three rounds, and can record each repair as a Fix so Replay redoes the same patches on
 * a buffer holding only part of the signal. DeclickMathC detects on the second difference instead,
 * can fade a quiet tail into a smoothed copy, runs up to six passes and records Steps that its
 * Replay applies in place.
 */
using System;
using System.Collections.Generic;
namespace ElmeLix
{
    /// <summary>The cleaning arithmetic by itself, with no Unity or game types.</summary>
    internal static class DeclickMath
    {
        /// <summary>
        /// Length of the RMS window in Find; a found peak is searched within this many samples, and
        /// the next search starts 2 * Window = 24 samples after it.
        /// </summary>
        private const int Window = 12;
        /// <summary>
        /// Half-width of the median neighbourhood; a signal shorter than 2 * Reach + 2 = 962
        /// samples is returned as it came.
        /// </summary>
        private const int Reach = 480;
        /// <summary>
        /// A patch covers pos - Span to pos + Span, 192 samples, with Edge-sample Hann ramps at
        /// both ends.
        /// </summary>
        private const int Edge = 32;
        private const int Span = 96;
        /// <summary>
        /// The click shape fills Ring samples starting Pad samples into a Span-long template; Fit
        /// lines up template index Pad with the lag it tries.
        /// </summary>
        private const int Ring = 64;
        private const int Pad = 16;
        /// <summary>
        /// Find's ratio over the local median, Fit's least explained share, and StandsOut's ratio
        /// over its scaled median.
        /// </summary>
        private const float Rough = 3.16f;
        private const float Match = 0.6f;
        private const float Settled = 1.4f;

        internal const int Margin = 136;

        /// <summary>
        /// Thread-static so the out overload reads the count its own call on this thread just set.
        /// </summary>
        [ThreadStatic] private static int s_lastCount;
        internal static float[] Clean(float[] x, int rate, out int found)
        {
            float[] y = Clean(x, rate, null);
            found = s_lastCount;

            return y;
        }

        // Each round scans the signal as it stands, keeps the hits that fit the shape of a click
        // and lie clear of those already taken, and patches them with ever wider passes until
        // they no longer stand out from their surroundings.
        internal static float[] Clean(float[] x, int rate, List<Fix> fixes)
        {
            int n = x.Length;
            s_lastCount = 0;
            // Too short for the 960-sample median window; the caller's array itself comes back.
            if (n < 2 * Reach + 2) return x;
            Shape[] shapes = ShapesFor(rate);

            // Patches go to a copy, so the caller's array is left as it was.
            float[] y = (float[])x.Clone();
            var taken = new List<int>();

            for (int round = 0; round < 3; round++)
            {
                // The detail is taken from the signal as it stands, so each round finds what the
                // last one left standing.
                float[] hp = High(y);
                var added = new List<int>();

                // A loudest index far below zero means Find's guard around the loudest sample
                // never drops a hit here.
                foreach (int hit in Find(y, Rough, -1_000_000))
                {
                    bool done = false;
                    foreach (int t in taken)
                    {
                        // Hits within 47 samples of a spot taken in an earlier round are left
                        // alone; in round 0 nothing is taken yet.
                        if (Math.Abs(hit - t) < 48) { done = true; break; }
                    }
                    if (!done && Fit(hp, hit, shapes) >= Match) added.Add(hit);
                }
                if (added.Count == 0) break;
                taken.AddRange(added);

                var pass = new Dictionary<int, int>();
                var batch = added;
                for (int p = 0; p < Passes.Length; p++)
                {
                    y = Patch(y, batch, Passes[p]);
                    // Overwritten each pass, so it ends as the number of passes a hit got: one
                    // patched by lengths 9 and 13 but settled after 19 ends at 3.
                    foreach (int h in batch) pass[h] = p + 1;

                    hp = High(y);
                    var still = new List<int>();
                    // Only hits still standing out get the next, wider pass.
                    foreach (int h in batch) if (StandsOut(hp, h)) still.Add(h);
                    batch = still;
                    if (batch.Count == 0) break;
                }

                // Every added hit went through pass 0, so each has a pass entry here.
                if (fixes != null)
                    foreach (int h in added)
                        fixes.Add(new Fix { Pos = h, Round = (byte)round, Passes = (byte)pass[h] });
            }

            s_lastCount = taken.Count;
            return y;
        }

        /// <summary>
        /// Repeats the patches that <see cref="Clean"/> recorded, round by round and pass by pass,
        /// on <paramref name="buf"/>, which holds the samples from <paramref name="start"/> of a
        /// signal <paramref name="length"/> samples long.
        /// </summary>
        internal static void Replay(float[] buf, int start, int length, List<Fix> fixes)
        {
            int rounds = 0;
            // Rounds are one more than the highest recorded; an empty list runs nothing.
            foreach (var f in fixes) rounds = Math.Max(rounds, f.Round + 1);
            var spots = new List<int>();

            for (int r = 0; r < rounds; r++)
            {
                for (int p = 0; p < Passes.Length; p++)
                {
                    spots.Clear();
                    foreach (var f in fixes)
                        if (f.Round == r && f.Passes > p) spots.Add(f.Pos);
                    // A fix patched at pass p was patched at every earlier pass too, so once none
                    // remain, later passes have none either.
                    if (spots.Count == 0) break;

                    PatchLocal(buf, start, length, spots, Passes[p]);
                }
            }
        }

        // What Patch does for the given positions, reading and writing only the part of the
        // signal that buf holds, which begins at start.
        private static void PatchLocal(float[] buf, int start, int length, List<int> spots, int len)
        {
            int n = buf.Length;
            var mix = new float[n];
            var val = new float[n];
            var done = new bool[n];
            // Smoothing reads this snapshot, as Patch smooths its whole input before blending, so
            // overlapping spots don't see each other's patches.
            float[] o = (float[])buf.Clone();
            int h = (len - 1) / 2;

            foreach (int pos in spots)
            {
                // Bounds are in whole-signal indices; buf must hold every sample from 2h before a
                // to 2h after b, clipped to the signal, or the indexing below leaves buf; for
                // length 39 (h = 19) that is 38 samples past each side.
                int a = Math.Max(0, pos - Span), b = Math.Min(length, pos + Span);
                int span = b - a;
                int edge = Math.Min(Edge, span / 2);
                for (int k = 0; k < span; k++)
                {
                    float w = 1f;
                    // With a full 192-sample span the weight rises from 0 to near 1 over the first
                    // 32 samples, stays 1 for 128, and falls back to 0 over the last 32.
                    if (edge > 0 && k < edge) w = Hann(k, 2 * edge);
                    else if (edge > 0 && k >= span - edge) w = Hann(k - (span - edge) + edge, 2 * edge);
                    int q = a + k - start;
                    // Overlapping spots take the larger weight, never a sum, so no sample is
                    // weighted past 1.
                    if (w > mix[q]) mix[q] = w;

                    if (!done[q])
                    {
                        val[q] = SmoothAt(o, start, length, a + k, len, h);
                        done[q] = true;
                    }
                }
            }
            for (int i = 0; i < n; i++)
                if (mix[i] > 0) buf[i] = o[i] * (1 - mix[i]) + val[i] * mix[i];
        }

        /// <summary>
        /// What <see cref="Smooth"/> gives at <paramref name="at"/>, worked out from
        /// <paramref name="src"/> around it instead of over the whole line.
        /// </summary>
        private static float SmoothAt(float[] src, int start, int length, int at, int len, int h)
        {
            // Sums len inner averages, each over len samples, skipping indices outside the signal
            // as Box clamps them; with len 9 the result reaches 8 samples to each side with
            // triangular weights.
            double s = 0;
            for (int c = at - h; c <= at + h; c++)
            {
                if (c < 0 || length <= c) continue;
                double cs = 0;
                for (int i = c - h; i <= c + h; i++)
                    if (0 <= i && i < length) cs += src[i - start];
                // The inner average is rounded to float, as Box stores its first pass in a float
                // array.
                s += (float)(cs / len);
            }
            return (float)(s / len);
        }

        /// <summary>
        /// Holds a high-passed cosine and sine template and their Gram sums for solving the
        /// two-coefficient fit.
        /// </summary>
        private sealed class Shape
        {
            internal float[] C, S;
            internal double CC, CS, SS, Det;
        }
        /// <summary>
        /// Shared across threads, so ShapesFor builds and reads it under a lock.
        /// </summary>
        private static readonly Dictionary<int, Shape[]> Shapes = new Dictionary<int, Shape[]>();

        // Decay lengths, in samples, of the click shapes.
        private static readonly int[] Decays = { 2, 3, 5, 8, 12 };

        /// <summary>The click shapes for a sample rate: a cosine and sine pair with a quick attack
        /// and a decay for each frequency and decay, with the sums <see cref="Fit"/> needs worked
        /// out once and kept per rate.</summary>
        private static Shape[] ShapesFor(int rate)
        {
            lock (Shapes)
            {
                Shape[] ready;
                if (Shapes.TryGetValue(rate, out ready)) return ready;

                var made = new List<Shape>();
                // 29 frequencies from 2500 to 9500 times 5 decays gives 145 shapes; the phase step
                // is 2π·fr/rate per sample, about 0.327 rad for 2500 at rate 48000.
                for (int fr = 2500; fr <= 9500; fr += 250)
                {
                    foreach (int decay in Decays)
                    {
                        float[] cos = new float[Span], sin = new float[Span];
                        for (int i = 0; i < Ring; i++)
                        {
                            // Zero at i = 0, peaking at 1 when i equals decay, then falling: with
                            // decay 5, i = 10 gives 2/e, about 0.74.
                            double env = (double)i / decay * Math.Exp(1 - (double)i / decay);
                            double w = 2 * Math.PI * fr / rate * i;
                            cos[Pad + i] = (float)(env * Math.Cos(w));
                            sin[Pad + i] = (float)(env * Math.Sin(w));
                        }
                        // Filtered by High like the detail it is matched against, so both sit in
                        // the same band.
                        var sh = new Shape { C = High(cos), S = High(sin) };
                        for (int i = 0; i < sh.C.Length; i++)
                        {
                            sh.CC += sh.C[i] * sh.C[i];
                            sh.CS += sh.C[i] * sh.S[i];
                            sh.SS += sh.S[i] * sh.S[i];
                        }
                        // Near zero when the two templates are nearly parallel; Fit skips such
                        // shapes rather than divide.
                        sh.Det = sh.CC * sh.SS - sh.CS * sh.CS;
                        made.Add(sh);
                    }
                }
                Shape[] built = made.ToArray();
                Shapes[rate] = built;

                return built;
            }
        }

        // The best share of the detail's energy around a hit that one click shape explains,
        // over a few lags.
        private static double Fit(float[] hp, int hit, Shape[] shapes)
        {
            double best = double.NegativeInfinity;
            int len = Span;
            // 22 lags, placing the shape's onset from 16 samples before the hit to 5 after.
            for (int at = hit - Pad; at < hit + 6; at++)
            {
                int from = at - Pad;
                if (from < 0 || from + len > hp.Length) continue;

                double energy = 0;
                for (int i = 0; i < len; i++) energy += hp[from + i] * hp[from + i];
                if (energy <= 0) continue;

                foreach (Shape sh in shapes)
                {
                    if (Math.Abs(sh.Det) < 1e-20) continue;
                    double pc = 0, ps = 0;
                    for (int i = 0; i < len; i++)
                    {
                        pc += sh.C[i] * hp[from + i];
                        ps += sh.S[i] * hp[from + i];
                    }
                    // Least-squares weights of the two templates, from the 2×2 normal equations.
                    double a = (sh.SS * pc - sh.CS * ps) / sh.Det;
                    double b = (sh.CC * ps - sh.CS * pc) / sh.Det;
                    // Energy of the projection over the window's energy, so between 0 and 1 up to
                    // rounding; 0.6 or more passes Match.
                    double score = (a * pc + b * ps) / energy;
                    if (score > best) best = score;
                }
            }
            // Stays negative infinity when no lag fits inside the array or every window is silent,
            // which fails Match.
            return best;
        }

        // Whether the detail right around a hit is still clearly louder than the median of its
        // surroundings.
        private static bool StandsOut(float[] hp, int hit)
        {
            double near = 0;
            // Hits from Find lie at least Reach from both ends, so the 48 samples around one are
            // always in range.
            for (int i = hit - 24; i < hit + 24; i++) near += hp[i] * hp[i];
            near = Math.Sqrt(near / 48);

            var around = new List<float>();
            // Skips the 95 samples centred on the hit and clips the rest at the array ends.
            for (int i = Math.Max(0, hit - Reach); i < hit - 48; i++) around.Add(Math.Abs(hp[i]));
            for (int i = hit + 48; i < Math.Min(hp.Length, hit + Reach); i++) around.Add(Math.Abs(hp[i]));
            around.Sort();

            int c = around.Count;
            double median = c == 0 ? 0 : c % 2 == 1 ? around[c / 2] : 0.5 * (around[c / 2 - 1] + around[c / 2]);
            // With a surrounding median of 0.01 the hit still stands out only while its RMS
            // exceeds 0.0175; the tiny constant keeps a silent neighbourhood from counting any
            // trace of detail.
            return near > (median * 1.25 + 1e-12) * Settled;
        }

        private static float[] High(float[] x)
        {
            // Subtracting a 9-sample double box average leaves only the fast detail.
            float[] low = Smooth(x, 9);
            var y = new float[x.Length];
            for (int i = 0; i < x.Length; i++) y[i] = x[i] - low[i];
            return y;
        }

        private static List<int> Find(float[] x, float th, int loudest)
        {
            int n = x.Length;
            float[] hp = High(x);
            var sq = new float[n];
            for (int i = 0; i < n; i++) sq[i] = hp[i] * hp[i];

            // RMS over the window.
            float[] power = Box(sq, Window);
            for (int i = 0; i < n; i++) power[i] = (float)Math.Sqrt(Math.Max(0, power[i]));

            float level = 0;
            for (int i = 0; i < n; i++) level = Math.Max(level, Math.Abs(x[i]));
            // Hits must also pass 0.2% of the peak sample; a peak of 0.5 sets 0.001.
            float floor = level * 0.002f;

            var hits = new List<int>();
            var rest = new List<float>(2 * Reach + 1);
            for (int i = 0; i < 2 * Reach; i++) Insert(rest, power[i]);

            // The sorted list always holds power[added - 480] to power[added + 479], 960 values,
            // and is slid forward until added reaches kept.
            int added = Reach, kept = Reach;
            while (kept < n - Reach)
            {
                while (added < kept)
                {
                    Remove(rest, power[added - Reach]);
                    Insert(rest, power[added + Reach]);
                    added++;
                }

                // Even count, so the median is the mean of the middle two.
                float basis = 0.5f * (rest[479] + rest[Reach]);
                // With a median of 0.02 a window counts only above 0.0632.
                if (power[kept] <= th * basis || power[kept] <= floor) { kept++; continue; }

                int best = kept;
                int end = Math.Min(n, kept + Window);
                // The first of equal maxima wins.
                for (int i = kept + 1; i < end; i++) if (power[i] > power[best]) best = i;

                // Drops hits within 144 samples of the loudest sample; Clean passes a position far
                // outside the array so nothing is dropped.
                if (Math.Abs(best - loudest) > 144) hits.Add(best);
                // Skipping past the peak keeps hits at least 24 samples apart.
                kept = best + 2 * Window;
            }
            return hits;
        }

        private static float[] Patch(float[] x, List<int> hits, int len)
        {
            int n = x.Length;
            // The whole line is smoothed once per call, whatever the number of hits.
            float[] smooth = Smooth(x, len);
            float[] mix = new float[n];

            foreach (int pos in hits)
            {
                int a = Math.Max(0, pos - Span), b = Math.Min(n, pos + Span);
                int span = b - a;
                int edge = Math.Min(Edge, span / 2);
                for (int k = 0; k < span; k++)
                {
                    float w = 1f;
                    if (edge > 0 && k < edge) w = Hann(k, 2 * edge);
                    else if (edge > 0 && k >= span - edge) w = Hann(k - (span - edge) + edge, 2 * edge);
                    if (w > mix[a + k]) mix[a + k] = w;
                }
            }

            float[] y = new float[n];
            // Where no patch reaches, the weight is 0 and the sample is kept.
            for (int i = 0; i < n; i++) y[i] = x[i] * (1 - mix[i]) + smooth[i] * mix[i];

            return y;
        }

        private static float Hann(int k, int len)
        {
            // With len 64, k = 0 gives 0 and k = 31 about 0.998.
            return 0.5f - 0.5f * (float)Math.Cos(2 * Math.PI * k / (len - 1));
        }

        private static float[] Smooth(float[] x, int len)
        {
            // Two box passes give a triangular average reaching len - 1 samples to each side.
            return Box(Box(x, len), len);
        }

        private static float[] Box(float[] x, int len)
        {
            int n = x.Length;
            var pre = new double[n + 1];
            for (int i = 0; i < n; i++) pre[i + 1] = pre[i] + x[i];

            // For odd len the window is centred: 9 gives lo 4, hi -4; for 12, lo 5 and hi -6.
            int lo = (len - 1) / 2, hi = lo - (len - 1);
            var y = new float[n];
            for (int i = 0; i < n; i++)
            {
                int a = Math.Max(0, i + hi), b = Math.Min(n - 1, i + lo);
                // Dividing by len even where the window is clipped pulls the first and last few
                // outputs toward zero.
                y[i] = (float)((pre[b + 1] - pre[a]) / len);
            }
            return y;
        }

        private static void Insert(List<float> list, float v)
        {
            int at = list.BinarySearch(v);
            // Inserts at the search's match or its complement insertion point, keeping the list
            // ascending.
            list.Insert(at < 0 ? ~at : at, v);
        }

        private static void Remove(List<float> list, float v)
        {
            int at = list.BinarySearch(v);
            // Removes one matching copy; equal values are interchangeable, so which one does not
            // matter.
            if (at >= 0) list.RemoveAt(at);
        }

        /// <summary>
        /// Smoothing lengths for each pass, all odd so Box stays centred and SmoothAt matches it.
        /// </summary>
        private static readonly int[] Passes = { 9, 13, 19, 27, 39 };

        /// <summary>One repair made by <see cref="Clean"/>: where, in which round, and how many
        /// passes it took.</summary>
        internal struct Fix
        {
            internal int Pos;
            /// <summary>
            /// Bytes are enough: Clean runs at most 3 rounds and 5 passes.
            /// </summary>
            internal byte Round, Passes;
        }
    }

    internal static class DeclickMathC
    {
        private const int Window = 12;
        private const int Reach = 480;
        /// <summary>
        /// Hits closer than this to the loudest sample are not patched.
        /// </summary>
        private const int Guard = 144;
        private const int Edge = 32;
        private const int Span = 96;

        internal struct Step
        {
            internal int Pos;
            internal byte Pass;
        }

        internal static float[] Clean(float[] x, bool tail, out int found)
        {
            int tailFrom;
            return Clean(x, tail, out found, null, out tailFrom);
        }

        internal static float[] Clean(float[] x, bool tail, out int found, List<Step> steps, out int tailFrom)
        {
            int n = x.Length;
            found = 0;
            tailFrom = n;
            // Too short for the median window; found is 0, tailFrom is n and x itself is returned.
            if (n < 2 * Reach + 2) return x;

            // Window - 3 is 9, the smoothing the tail fades into.
            float[] smooth = Smooth(x, Window - 3);
            float[] y = new float[n];

            // Power averaged over Reach.
            var sum = new float[n];
            for (int i = 0; i < n; i++) sum[i] = x[i] * x[i];
            // Mean square over 480 samples, from i - 240 to i + 239.
            float[] power = Box(sum, Reach);

            // The tail is cut where the power falls below a sixteenth of its peak.
            int body = 0;
            // The first sample with the highest mean square marks the body.
            for (int i = 1; i < n; i++) if (power[i] > power[body]) body = i;

            int tailEnd = n;
            if (tail)
                for (int i = body; i < n; i++)
                    if (power[i] < power[body] / 16)
                    {
                        tailEnd = i;
                        break;
                    }

            tailFrom = tailEnd;
            // Without a tail cut, tailEnd stays n and y is a plain copy of x.
            CutTail(x, smooth, y, tailEnd);

            int loudest = 0;
            // The first sample with the largest magnitude.
            for (int i = 1; i < n; i++) if (Math.Abs(x[i]) > Math.Abs(x[loudest])) loudest = i;

            for (int p = 0; p < Passes.Length; p++)
            {
                // Searches the current y, so each pass finds what earlier passes left.
                List<int> hits = Find(y, 3.16f, loudest);
                if (hits.Count == 0) break;
                // Counts every hit of every pass, so a spot found again later adds again.
                found += hits.Count;
                if (steps != null)
                    foreach (int h in hits) steps.Add(new Step { Pos = h, Pass = (byte)p });
                y = Patch(y, hits, Passes[p]);
            }
            return y;
        }

        private static void CutTail(float[] x, float[] s, float[] y, int from)
        {
            int n = x.Length;
            // The crossfade is Reach samples, or shorter when the tail ends first.
            int fade = Math.Min(Reach, n - from);

            for (int i = 0; i < n; i++)
            {
                float w = 1f;
                // Blends from x at from to the smooth copy: with fade 480, sample from + 240 takes
                // about half of each, and from + Reach on is all smooth.
                if (i >= from + Reach) w = 0f;
                else if (i >= from) w = fade > 1 ? 1 - (float)(i - from) / (fade - 1) : 0;
                y[i] = i < from ? x[i] : s[i] + (x[i] - s[i]) * w;
            }
        }

        internal static void Replay(float[] x, int tailFrom, List<Step> steps)
        {
            int n = x.Length;
            float[] y = x;
            if (tailFrom < n)
            {
                y = new float[n];
                // The tail fades into a smoothing of this buffer, not of the one Clean saw.
                CutTail(x, Smooth(x, Window - 3), y, tailFrom);
            }

            var pos = new List<int>();
            for (int p = 0; p < Passes.Length; p++)
            {
                pos.Clear();
                // Steps at or past the end of x are dropped.
                if (steps != null)
                    foreach (var s in steps)
                        if (s.Pass == p && s.Pos < n)
                            pos.Add(s.Pos);
                if (pos.Count != 0) y = Patch(y, pos, Passes[p]);
            }
            // The result is copied back into x; when nothing was cut or patched y is x and nothing
            // is copied.
            if (y != x) Array.Copy(y, x, n);
        }

        private static List<int> Find(float[] x, float th, int loudest)
        {
            int n = x.Length;
            var sq = new float[n];
            // The second difference stands in for High; the first and last entries stay zero.
            for (int i = 1; i < n - 1; i++)
            {
                float d = x[i + 1] - 2 * x[i] + x[i - 1];
                sq[i] = d * d;
            }

            // RMS of the second difference over the window.
            float[] power = Box(sq, Window);
            for (int i = 0; i < n; i++) power[i] = (float)Math.Sqrt(Math.Max(0, power[i]));

            float level = 0;
            for (int i = 0; i < n; i++) level = Math.Max(level, Math.Abs(x[i]));
            float floor = level * 0.002f;

            var hits = new List<int>();
            var rest = new List<float>(2 * Reach + 1);
            for (int i = 0; i < 2 * Reach; i++) Insert(rest, power[i]);

            int added = Reach, kept = Reach;
            while (kept < n - Reach)
            {
                while (added < kept)
                {
                    Remove(rest, power[added - Reach]);
                    Insert(rest, power[added + Reach]);
                    added++;
                }

                // Even count, so the median is the mean of the middle two.
                float basis = 0.5f * (rest[479] + rest[Reach]);
                if (power[kept] <= th * basis || power[kept] <= floor) { kept++; continue; }

                int best = kept;
                int end = Math.Min(n, kept + Window);
                for (int i = kept + 1; i < end; i++) if (power[i] > power[best]) best = i;

                if (Math.Abs(best - loudest) > Guard) hits.Add(best);
                kept = best + 2 * Window;
            }
            return hits;
        }

        private static float[] Patch(float[] x, List<int> hits, int len)
        {
            int n = x.Length;
            float[] smooth = Smooth(x, len);
            float[] mix = new float[n];

            foreach (int pos in hits)
            {
                int a = Math.Max(0, pos - Span), b = Math.Min(n, pos + Span);
                int span = b - a;
                int edge = Math.Min(Edge, span / 2);
                for (int k = 0; k < span; k++)
                {
                    float w = 1f;
                    if (edge > 0 && k < edge) w = Hann(k, 2 * edge);
                    else if (edge > 0 && k >= span - edge) w = Hann(k - (span - edge) + edge, 2 * edge);
                    if (w > mix[a + k]) mix[a + k] = w;
                }
            }

            float[] y = new float[n];
            for (int i = 0; i < n; i++) y[i] = x[i] * (1 - mix[i]) + smooth[i] * mix[i];

            return y;
        }

        private static float Hann(int k, int len)
        {
            return 0.5f - 0.5f * (float)Math.Cos(2 * Math.PI * k / (len - 1));
        }

        private static float[] Smooth(float[] x, int len)
        {
            return Box(Box(x, len), len);
        }

        private static float[] Box(float[] x, int len)
        {
            int n = x.Length;
            var pre = new double[n + 1];
            for (int i = 0; i < n; i++) pre[i + 1] = pre[i] + x[i];

            int lo = (len - 1) / 2, hi = lo - (len - 1);
            var y = new float[n];
            for (int i = 0; i < n; i++)
            {
                int a = Math.Max(0, i + hi), b = Math.Min(n - 1, i + lo);
                y[i] = (float)((pre[b + 1] - pre[a]) / len);
            }
            return y;
        }

        private static void Insert(List<float> list, float v)
        {
            int at = list.BinarySearch(v);
            list.Insert(at < 0 ? ~at : at, v);
        }

        private static void Remove(List<float> list, float v)
        {
            int at = list.BinarySearch(v);
            if (at >= 0) list.RemoveAt(at);
        }

        /// <summary>
        /// Adds a sixth, widest length of 55 to the five DeclickMath uses.
        /// </summary>
        private static readonly int[] Passes = { 9, 13, 19, 27, 39, 55 };
    }
}
