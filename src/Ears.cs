/*
 * Reads a packed set of measured head-related impulse responses, keeps it as the measured set, and
 * publishes a current set that Use can swap for one resampled to the output rate, built by At on a
 * thread-pool thread. Blend reads the current set per direction into caller buffers. Each response
 * stores its N taps reversed in time, left ear first and then right, row by row across azimuth
 * columns, with one delay per response.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Threading;

namespace ElmeLix {
  // Measured head-related impulse responses for both ears on an elevation by
  // azimuth grid, with their delays. Other sample rates are derived from the
  // measured set by rebuilding a minimum-phase response from its stretched
  // log-magnitude spectrum.
  internal sealed class Ears {
    internal readonly int Rows, Cols, N, Rate;
    // Elevation of each grid row, in degrees.
    private readonly float[] m_heights;
    /// <summary>
    /// Integer spread between the smallest and largest delay plus 15: delays from 10.2 to 31.7 give
    /// 21 + 15 = 36.
    /// </summary>
    internal readonly int Past;
    private readonly float[] m_taps, m_delays;

    static Ears s_measured;
    static volatile Ears s_current;
    static int s_making;
    // The rate last asked for; a set built for an older request isn't published.
    static volatile int s_wanted;
    internal static Ears Current { get { return s_current; } }

    private Ears(int rate, int cols, int n, float[] heights, float[] taps, float[] delays) {
      Rate = rate;
      Rows = heights.Length;
      Cols = cols;
      N = n;
      m_heights = heights;
      m_taps = taps;
      m_delays = delays;
      float lo = float.MaxValue, hi = 0f;
      foreach (float d in delays) { lo = Math.Min(lo, d); hi = Math.Max(hi, d); }
      Past = (int)(hi - lo) + 3 + 12;
    }

    internal static void Load(Stream s) {
      if (s.ReadByte() != 'K' || s.ReadByte() != 'U' || s.ReadByte() != '4' || s.ReadByte() != 'F')
        throw new InvalidDataException("ku100.bin");
      using (BinaryReader r = new BinaryReader(new DeflateStream(s, CompressionMode.Decompress))) {
        int rate = r.ReadInt32(), rows = r.ReadInt32(), cols = r.ReadInt32(), n = r.ReadInt32();
        float scale = r.ReadSingle();
        float[] heights = new float[rows];
        for (int i = 0; i < rows; i++) heights[i] = r.ReadSingle();
        float[] taps = new float[2 * rows * cols * n], delays = new float[2 * rows * cols];
        int k = delays.Length;
        // Delays are stored byte-planar: byte j of delay i sits at j × k + i, and the four bytes
        // are rejoined before conversion.
        byte[] blob = r.ReadBytes(4 * k), bytes = new byte[4];
        for (int i = 0; i < k; i++) {
          for (int j = 0; j < 4; j++) bytes[j] = blob[j * k + i];
          delays[i] = BitConverter.ToSingle(bytes, 0);
        }
        byte[] hi = r.ReadBytes(k * n), lo = r.ReadBytes(k * n);
        // Taps come as high and low byte planes of zigzag codes (0, 1, 2, 3 decode to 0, -1, 1,
        // -2), delta-coded across the k responses at each tap. The first tap read lands at index n
        // - 1, giving the reversed layout.
        for (int t = n - 1, i = 0; t >= 0; t--) {
          short v = 0;
          for (int x = 0; x < k; x++) {
            int z = (hi[i] << 8) | lo[i];
            v = (short)(v + ((z >> 1) ^ -(z & 1)));
            taps[x * n + t] = v * scale;
            i++;
          }
        }
        s_measured = new Ears(rate, cols, n, heights, taps, delays);
        s_current = s_measured;
      }
    }

    internal static void Use(int rate) {
      Ears measured = s_measured, current = s_current;
      if (rate > 0) s_wanted = rate;
      // The wanted rate is recorded before these checks, so a build that finishes for an older
      // request is not published.
      if (measured == null || rate <= 0 || current.Rate == rate) return;
      if (rate == measured.Rate) { s_current = measured; return; }
      // Spectral construction runs off the game thread, so it never widens a
      // frame. While one is being built, further requests are dropped and the
      // current ear set stays.
      if (Interlocked.Exchange(ref s_making, 1) != 0) return;
      ThreadPool.QueueUserWorkItem(delegate {
        try { Ears made = measured.At(rate); if (s_wanted == rate) s_current = made; }
        finally { Interlocked.Exchange(ref s_making, 0); }
      });
    }

    // Per ear: 1024-point spectrum, log magnitude stretched to the new rate,
    // then a minimum-phase response rebuilt through the real cepstrum.
    internal Ears At(int rate) {
      // Above 48 kHz the length grows to 32 taps per 48 kHz, rounded up to a multiple of 8 and
      // never below N: 96000 gives 64.
      int n = rate <= 48000
          ? N : Math.Max(N, (int)Math.Ceiling(32.0 * rate / 48000.0 / 8.0) * 8);
      float[] delays = new float[m_delays.Length];
      float[] taps = new float[m_delays.Length * n];
      double[] re = new double[1024], im = new double[1024];
      double[] logMagnitude = new double[512 + 1];
      for (int ear = 0; ear < delays.Length; ear++) {
        delays[ear] = m_delays[ear] * rate / Rate;
        Array.Clear(re, 0, 1024);
        Array.Clear(im, 0, 1024);
        for (int i = 0; i < N; i++) re[i] = m_taps[ear * N + N - 1 - i];
        Fft(re, im, false);
        for (int i = 0; i <= 512; i++) {
          double power = re[i] * re[i] + im[i] * im[i];
          // Half the log of power is the log magnitude; the 1e-12 floor keeps silent bins finite
          // at about -13.8.
          logMagnitude[i] = 0.5 * Math.Log(Math.Max(1E-12, power));
        }
        for (int bin = 0; bin <= 512; bin++) {
          // New bin b reads old bin b × rate / Rate, linearly interpolated and held at the old
          // Nyquist: at 44100 from 48000, bin 100 reads 91.875.
          double source = Math.Min(512.0, bin * (double)rate / Rate);
          int left = Math.Min(512 - 1, (int)source);
          double value = logMagnitude[left] + (logMagnitude[left + 1] - logMagnitude[left])
              * (source - left);
          re[bin] = value;
          im[bin] = 0.0;
          // The Hermitian mirror carries the same point.
          if (bin > 0 && bin < 512) {
            re[1024 - bin] = value;
            im[1024 - bin] = 0.0;
          }
        }
        // Fold the real cepstrum: causal terms doubled, DC and Nyquist kept,
        // the rest zeroed.
        Fft(re, im, true);
        for (int i = 1; i < 512; i++) { re[i] *= 2.0; im[i] = 0.0; }
        for (int i = 512 + 1; i < 1024; i++) {
          re[i] = 0.0;
          im[i] = 0.0;
        }
        im[0] = 0.0;
        im[512] = 0.0;
        // The forward transform of the folded cepstrum gives log magnitude in re and minimum phase
        // in im; exponentiating and inverting yields the minimum-phase response.
        Fft(re, im, false);
        for (int bin = 0; bin < 1024; bin++) {
          double scale = Math.Exp(re[bin]);
          double phase = im[bin];
          re[bin] = scale * Math.Cos(phase);
          im[bin] = scale * Math.Sin(phase);
        }
        Fft(re, im, true);
        for (int i = 0; i < n; i++) {
          // The last 16 kept taps fade with a raised cosine from about 0.99 to about 0.01 before
          // being stored reversed.
          double taper = i < n - 16 ? 1.0
              : 0.5 + 0.5 * Math.Cos(Math.PI * (i - (n - 16) + 1) / 17.0);
          taps[ear * n + n - 1 - i] = (float)(re[i] * taper);
        }
      }
      return new Ears(rate, Cols, n, m_heights, taps, delays);
    }

    /// <summary>
    /// In-place iterative radix-2 transform, so the length must be a power of two; the inverse uses
    /// the positive exponent and divides by the length.
    /// </summary>
    internal static void Fft(double[] re, double[] im, bool inverse) {
      int points = re.Length;
      for (int i = 1, j = 0; i < points; i++) {
        int bit = points >> 1;
        while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
        j ^= bit;
        if (i < j) {
          double swap = re[i]; re[i] = re[j]; re[j] = swap;
          swap = im[i]; im[i] = im[j]; im[j] = swap;
        }
      }
      for (int length = 2; length <= points; length <<= 1) {
        double angle = (inverse ? 2.0 : -2.0) * Math.PI / length;
        for (int pair = 0; pair < length / 2; pair++) {
          double c = Math.Cos(angle * pair), s = Math.Sin(angle * pair);
          for (int start = pair; start < points; start += length) {
            int other = start + length / 2;
            double tr = re[other] * c - im[other] * s, ti = re[other] * s + im[other] * c;
            re[other] = re[start] - tr;
            im[other] = im[start] - ti;
            re[start] += tr;
            im[start] += ti;
          }
        }
      }
      if (inverse)
        for (int i = 0; i < points; i++) { re[i] /= points; im[i] /= points; }
    }

    // Bilinear blend of the four nearest measured directions, mixed with a dry
    // tap by amount; the delays come back relative to the earlier ear.
    internal unsafe void Blend(float x, float y, float z, float amount,
        float* hL, float* hR, out float dL, out float dR) {
      double mag = Math.Sqrt(x * x + y * y + z * z);
      // A zero or NaN direction falls back to straight ahead.
      if (!(mag > 1e-6)) { x = 0f; y = 0f; z = 1f; mag = 1.0; }
      // Azimuth in column units, one turn being Cols: with 72 columns, x = -1 and z = 0 give 18.
      double az = Math.Atan2(-x, z) * (Cols / (2.0 * Math.PI));
      double el = Math.Asin(Math.Max(-1.0, Math.Min(1.0, y / mag))) * (180.0 / Math.PI);
      if (az < 0) az += Cols;
      int a = 0;
      int c = (int)az;
      while (a < Rows - 2 && el >= m_heights[a + 1]) a++;
      // The row search stays within 0 to Rows - 2, so a + 1 exists; f is the fraction between the
      // two rows.
      float f = (float)((el - m_heights[a]) / (m_heights[a + 1] - m_heights[a]));
      float g = (float)(az - c);
      c %= Cols;
      int d = (c + 1) % Cols, perEar = Rows * Cols;
      dL = dR = 0f;
      fixed (float* p = m_taps, q = m_delays) {
        for (int i = 0; i < N; i++) hL[i] = hR[i] = 0f;
        for (int corner = 0; corner < 4; corner++) {
          // Bit 0 of corner picks the column and bit 1 the row; the right ear sits perEar
          // responses after the left.
          int col = (corner & 1) == 0 ? c : d;
          int ringAt = a + (corner >> 1);
          float w = ((corner & 1) == 0 ? 1f - g : g)
              * (corner < 2 ? 1 - f : f) * amount;
          int l = ringAt * Cols + col, r = perEar + l;
          float* tapsL = p + l * N, tapsR = p + r * N;
          Vector4 wv = new Vector4(w);
          // Four taps per step, so N must be a multiple of 4 and both buffers must hold N floats.
          for (int i = 0; i < N; i += 4) {
            *(Vector4*)(hL + i) += *(Vector4*)(tapsL + i) * wv;
            *(Vector4*)(hR + i) += *(Vector4*)(tapsR + i) * wv;
          }
          dL += q[l] * w;
          dR += q[r] * w;
        }
      }
      // Index N - 1 is the first time sample, so 1 - amount adds a unit impulse; amount 0 passes
      // the sound through unchanged with zero delays.
      hL[N - 1] += 1f - amount;
      hR[N - 1] += 1f - amount;
      float inf = Math.Min(dL, dR);
      dL -= inf;
      dR -= inf;
    }
  }
}
