/*
 * Turns a mono block into interleaved stereo. Each ear gets its own fractional delay and then its
 * own FIR filter, and a side signal is added to left and subtracted from right. Between calls the
 * class keeps the mono history, each ear's delayed history, the current taps and the last Lead
 * side samples, so consecutive blocks join without a seam. When position or amount change,
 * Ears.Blend supplies target taps and delays. The delays glide to the targets across the block,
 * and the taps ramp once per eight-sample block. The fractional delay reads the sinc table built
 * once by Sinc, through Weights.
 */
using System;
using System.Numerics;

namespace ElmeLix;

// Keeps the two ear filters as one continuous process.
sealed unsafe class EarState
{
    /// <summary>
    /// Row 0 of the sinc table peaks at tap Lead, so a delay of e actually reads Lead + e samples
    /// back; the side signal is held back by Lead samples to stay aligned.
    /// </summary>
    internal const int Lead = 3; // the windowed-sinc filter's delay

    /// <summary>
    /// Fir strides by Step and the fade loop by Step / 2, so N must be a multiple of Step.
    /// </summary>
    const int Step = 8;
    const int Phases = 128;
    const int Width = Step;

    // Kaiser-windowed sinc, one row of taps per phase.
    static readonly float[] s_sinc = Sinc();

    /// <summary>
    /// Holds the last Lead side samples of the previous block.
    /// </summary>
    readonly float[] m_pastSide = new float[3];

    Ears m_ears;
    float[] m_hL, m_hR; // what has been played
    float[] m_tL, m_tR; // where it is heading
    /// <summary>
    /// The last P mono samples, which Delay reads behind the current block.
    /// </summary>
    float[] m_past;
    /// <summary>
    /// The last N - 1 delayed samples per ear, so the FIR window can span the block boundary.
    /// </summary>
    float[] m_pastL, m_pastR;
    /// <summary>
    /// Current and target delay per ear; after each block the current value becomes the target.
    /// </summary>
    float m_dL, m_dR, m_dtL, m_dtR;
    float m_x, m_y, m_z;
    float m_amount = -1f;
    /// <summary>
    /// Per-thread scratch that is reused and only ever grown.
    /// </summary>
    [ThreadStatic] static float[] t_scratch;

    /// <summary>
    /// Builds Phases + 1 rows of Width taps, with row n for fraction n / Phases, so Weights can
    /// interpolate up to a fraction of exactly 1. Tap k is sin(pi a)/(pi a) at a = k - Lead -
    /// fraction, windowed by a Kaiser window of half-width 4 and beta 3. Each row is scaled to sum
    /// to 1, so a constant signal passes at unit gain.
    /// </summary>
    static float[] Sinc()
    {
        int m = Width * Phases;
        float[] t = new float[m + Width];
        for (int n = 0; n <= Phases; n++)
        {
            double x = (double)n / Phases;
            double sum = 0.0;
            double* e = stackalloc double[Width];
            for (int k = 0; k < Width; k++)
            {
                double a = k - Lead - x;
                double u = a / 4.0;
                // At a = 0 the limit value 1 replaces 0/0.
                double s = Math.Abs(a) < 1e-9 ? 1.0 : Math.Sin(Math.PI * a) / (Math.PI * a);
                sum += e[k] = Math.Abs(u) >= 1.0 ? 0.0 : s * Bessel(3.0 * Math.Sqrt(1.0 - u * u)) / Bessel(3.0);
            }
            for (int k = 0; k < Width; k++)
                t[n * Width + k] = (float)(e[k] / sum);
        }
        return t;
    }

    /// <summary>
    /// Computes the zeroth-order modified Bessel function by its power series: each term is the
    /// previous one times (x / 2k)², and 24 terms are added to the leading 1.
    /// </summary>
    static double Bessel(double x)
    {
        double z = 1.0, f = 1.0;
        for (int k = 1; k < 25; k++)
        {
            f *= x / (2 * k) * (x / (2 * k));
            z += f;
        }
        return z;
    }

    /// <summary>
    /// Writes 2n floats to data, left then right. When side is not null it must hold n samples, and
    /// on start the first mono sample is read as the seed.
    /// </summary>
    internal void Process(Ears ears, float* mono, float* side, float* data,
                          int n, float x, float y, float z, float amount, bool start)
    {
        int N = ears.N;
        int P = ears.Past;

        // A different Ears object reallocates all histories for its N and P and forces a restart.
        if (m_ears != ears)
        {
            m_ears = ears; start = true;
            m_hL = new float[N]; m_hR = new float[N];
            m_tL = new float[N]; m_tR = new float[N];
            m_past = new float[P];
            m_pastL = new float[N - 1]; m_pastR = new float[N - 1];
        }

        // Scratch holds the mono history plus block (P + n), each ear's delayed history plus block
        // (N - 1 + n each), and the left and right tap steps (N each).
        int total = P + n + 2 * (N - 1 + n) + 2 * N;
        float[] scratch = t_scratch;
        if (scratch == null || scratch.Length < total) t_scratch = scratch = new float[total];

        fixed (float* w = scratch, hL = m_hL, hR = m_hR, tL = m_tL, tR = m_tR,
               past = m_past, pastL = m_pastL, pastR = m_pastR, side0 = m_pastSide)
        {
            bool fade = start || x != m_x || y != m_y || z != m_z || amount != m_amount;
            if (fade)
            {
                m_x = x; m_y = y; m_z = z; m_amount = amount;
                ears.Blend(x, y, z, amount, tL, tR, out m_dtL, out m_dtR);
            }

            // On start the filters jump straight to their targets and every history is filled with
            // the first sample, so output begins at a steady level instead of rising from zeros.
            if (start)
            {
                Copy(tL, hL, N); Copy(tR, hR, N);
                m_dL = m_dtL; m_dR = m_dtR;
                float seed = *mono;
                for (int i = 0; i < P; i++) past[i] = seed;
                for (int i = 0; i < N - 1; i++) pastL[i] = pastR[i] = seed;
                for (int i = 0; i < Lead; i++) side0[i] = side != null ? *side : 0f;
                fade = false;
            }

            float* data0 = w;
            float* joined = w + P + n;
            float* joinedR = joined + (N - 1 + n);
            float* step = joinedR + (N - 1 + n);

            Copy(past, data0, P); Copy(mono, data0 + P, n);
            Copy(pastL, joined, N - 1); Copy(pastR, joinedR, N - 1);

            // Delay reads up to Lead + delay + 4 samples before the block, which the P history
            // samples must cover.
            Delay(data0 + P, joined + N - 1, n, m_dL, m_dtL);
            Delay(data0 + P, joinedR + N - 1, n, m_dR, m_dtR);
            m_dL = m_dtL; m_dR = m_dtR;

            if (fade)
            {
                // This gives one share of the change per started block of Step samples; for
                // example n = 100 gives 13 blocks, each adding 1/13 of the difference.
                float invBlocks = 1f / ((n + Step - 1) / Step);
                for (int m = 0; m < N; m++)
                {
                    step[m] = (tL[m] - hL[m]) * invBlocks;
                    step[N + m] = (tR[m] - hR[m]) * invBlocks;
                }
            }

            for (int b = 0; b < n; b += Step)
            {
                int e = Math.Min(n, b + Step);
                if (fade)
                {
                    for (int m = 0; m < N; m += Step / 2)
                    {
                        *(Vector4*)(hL + m) += *(Vector4*)(step + m);
                        *(Vector4*)(hR + m) += *(Vector4*)(step + N + m);
                    }
                }
                for (int i = b; i < e; i++)
                {
                    data[2 * i] = Fir(hL, joined + i, N);
                    data[2 * i + 1] = Fir(hR, joinedR + i, N);
                }
            }
            // Copying the exact targets removes rounding left over from the summed steps.
            if (fade) { Copy(tL, hL, N); Copy(tR, hR, N); }

            // The tails of this block become the histories for the next one.
            Copy(data0 + n, past, P); Copy(joined + n, pastL, N - 1);
            Copy(joinedR + n, pastR, N - 1);

            for (int i = 0; side != null && i < n; i++)
            {
                // The first Lead samples come from the previous block, so the side signal lags by
                // Lead like the filtered signal.
                float s = i < Lead ? side0[i] : side[i - Lead];
                data[2 * i] += s;
                data[2 * i + 1] -= s;
            }
            for (int i = 0; i < Lead; i++)
                side0[i] = side != null && n >= Lead ? side[n - Lead + i] : 0f;
        }
    }

    static unsafe void Copy(float* from, float* to, int n)
    {
        for (int i = 0; i < n; i++) to[i] = from[i];
    }

    /// <summary>
    /// Returns the dot product of n taps and n samples using two four-wide accumulators; n must be
    /// a multiple of Step.
    /// </summary>
    static unsafe float Fir(float* h, float* x, int n)
    {
        Vector4 a = Vector4.Zero, b = Vector4.Zero;
        for (int i = 0; i < n; i += Step)
        {
            a += *(Vector4*)(h + i) * *(Vector4*)(x + i);
            b += *(Vector4*)(h + i + Step / 2) * *(Vector4*)(x + i + Step / 2);
        }
        a += b;
        return a.X + a.Y + a.Z + a.W;
    }

    // Reads n samples delayed by a fractional amount that slides
    // from 'from' to 'to', on top of the filter's Lead.
    static unsafe void Delay(float* x, float* o, int n, float from, float to)
    {
        if (from == to)
        {
            int d = (int)from;
            // A whole-sample delay is a plain copy, since row 0 is close to a unit impulse.
            if (from == d) { Copy(x - Lead - d, o, n); return; }
            // The eight taps cover x - Lead - d - 4 through x - Lead - d + 3. With phase 1 - (from
            // - d), the peak lands at x - Lead - from; for example from = 2.25 centres on x -
            // 5.25.
            float* p = x - Lead - d - 1;
            Vector4 A, B;
            Weights(1 - (from - d), out A, out B);
            for (int i = 0; i < n; i++, p++)
            {
                Vector4 v = *(Vector4*)(p - 3) * A + *(Vector4*)(p + 1) * B;
                o[i] = v.X + v.Y + v.Z + v.W;
            }
            return;
        }

        // Sample i uses from + step * (i + 1), so the last sample reaches to; for example from =
        // 2, to = 4, n = 4 gives 2.5, 3, 3.5, 4.
        float step = (to - from) / n;
        for (int i = 0; i < n; i++)
        {
            float e = from + step * (i + 1);
            // Negative delays are clamped to zero.
            if (e < 0) e = 0;
            int d = (int)e;
            float* p = x + i - Lead - d - 1;

            Vector4 A, B;
            Weights(1 - (e - d), out A, out B);
            Vector4 v = *(Vector4*)(p - 3) * A + *(Vector4*)(p + 1) * B;
            o[i] = v.X + v.Y + v.Z + v.W;
        }
    }

    // Interpolates between the two nearest phase rows of the sinc table;
    // a holds taps 0-3, b taps 4-7.
    static unsafe void Weights(float f, out Vector4 a, out Vector4 b)
    {
        // For example f = 0.75 gives x = 96, which selects row 96 with t = 0.
        float x = f * Phases;
        int n = (int)x;
        // The clamp keeps row n + 1 in range; f = 1 gives n = 127 and t = 1, which is exactly row
        // 128.
        if (n >= Phases) n = Phases - 1;
        Vector4 t = new Vector4(x - n);
        fixed (float* e = &s_sinc[n * Width])
        {
            Vector4 lo0 = *(Vector4*)e, lo1 = *(Vector4*)(e + 4);
            a = lo0 + (*(Vector4*)(e + 8) - lo0) * t;
            b = lo1 + (*(Vector4*)(e + 12) - lo1) * t;
        }
    }
}
