/*
 * Processes each AudioSource's samples on Unity's audio thread. It applies a gliding gain, a
 * two-stage one-pole lowpass for occlusion, a distance-based air-absorption FIR and a peaking
 * ground dip, or sends stereo HRTF work to Spatialize. Main-thread code writes targets through
 * Set, SetAir, SetDirection and the static SetGlobal into volatile fields, and the callback glides
 * toward them with a 0.15 s time constant. Each instance joins the static Live list in Awake and
 * leaves it in OnDestroy, and static helpers walk that list to re-pan, release HRTF or reset
 * everything. Air filters are built per weather on a pool thread and cached, while callback
 * timings gather in interlocked counters that the summary methods read and reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace ElmeLix
{
    public sealed partial class AcousticFilter : MonoBehaviour
    {
        /// <summary>
        /// Registry of every instance, appended in Awake and swap-removed in OnDestroy, so the
        /// order changes as sounds die; each entry's m_liveIndex must match its slot.
        /// </summary>
        internal static readonly List<AcousticFilter> Live = new List<AcousticFilter>(256);
        /// <summary>
        /// Starts at 48000 until Awake or RefreshOutputFormat reads the real output rate; the
        /// glide, lowpass, dip and air-filter builds all divide by it.
        /// </summary>
        private static volatile int s_rate = 48000;
        /// <summary>
        /// Written by SetGlobal; each filter blends these toward unity through InWaterAmount in
        /// GlobalGain and GlobalCutoff.
        /// </summary>
        private static volatile float s_globalGain = 1f;
        private static volatile float s_globalCutoff = 22000f;
        internal static volatile bool GlobalActive;
        internal static volatile float Strength = 1f;
        internal static volatile bool Diagnostics;
        internal static volatile bool Meter;
        /// <summary>
        /// s_ticks and s_calls grow on every measured callback (Meter or Diagnostics on); the Full,
        /// Plain and Silent counters grow only with Diagnostics. Readers swap them back to zero.
        /// </summary>
        private static long s_ticks, s_ticksFull, s_ticksPlain;
        private static int s_calls, s_hrtfCalls, s_callsFull, s_callsPlain, s_callsSilent;
        private static long s_peakCallbackTicks;
        /// <summary>
        /// Pan widens to 180 degrees only while this is true; RefreshOutputFormat re-pans every
        /// live filter when it flips.
        /// </summary>
        private static volatile bool s_stereoOut = true;
        /// <summary>
        /// Set by Process on each callback before its format check, so Format reports what actually
        /// arrived; zero channels means no callback has run yet.
        /// </summary>
        private static volatile int s_channels;
        private static volatile int s_length;

        /// <summary>
        /// ReleaseAll clears the wall, activity, pose and portal flags and the indirect gain held
        /// here.
        /// </summary>
        internal BoxCollider AnalyticWall;
        internal Vector3 AnalyticSource;
        internal int AnalyticWorldGen;
        internal float AnalyticLow;
        internal float AnalyticMid;
        internal float AnalyticIndirectGain;
        internal float AnalyticIndirectCutoff = 22000f;
        internal float AnalyticBendShare;
        internal Vector3 AnalyticEdgePoint;
        internal bool AnalyticHasPortal;
        internal bool AnalyticActive;
        internal bool AnalyticPoseValid;
        internal Vector3 AnalyticLastEar;
        internal Vector3 AnalyticLastSource;
        internal float AnalyticLastStrength;
        internal float AnalyticLastWater;
        internal float AnalyticLastIndirect;
        internal volatile float InWaterAmount;

        internal AudioSource Source;
        internal bool Voice;
        internal bool Routed;
        internal Vector3 RoutePoint;
        internal Kinds Kind;
        internal bool WorldRandomAmbient;
        internal bool NativeReverbLoop;
        internal float StartedAt;
        internal float LastOcc;
        internal float LastCoverage;
        internal int LastVolumeSamples;
        internal int AcousticRouteCount;
        internal int AcousticGeneration;
        internal float AcousticResolvedAt;
        /// <summary>
        /// Holds "unmeasured" until a path is measured.
        /// </summary>
        internal string AcousticPath = "unmeasured";
        internal Corners.Walls Walls;
        internal Corners.Record[] Records;
        internal bool EdgeModelValid;
        internal bool EdgePositionKnown;
        internal bool EdgeCanOverride;
        internal float UnderAmount;
        internal int EdgeModelGen;
        internal float EdgeWallGain;
        internal float EdgeWallCutoff;
        internal Vector3 EdgeWallAt;
        internal Vector3 EdgeWallNormal;
        internal Vector3 EdgeModelSource;
        internal Vector3 EdgeLastListener;
        internal Vector3 EdgeLastSource;
        internal bool WatchLoop;
        internal Vector3 CheckedFrom;
        internal Vector3 CheckedAt;
        internal int CheckedGen;
        internal float CheckedTime = -1e+06f;
        internal float LastDist = 1e+06f;
        internal float OtherBase;
        internal float OtherWritten;
        internal bool OtherPitchKnown;
        internal bool InBudget;
        internal bool FastGeometryResponse;
        internal Transform ShapeRoot;
        internal Vector3 ShapeCenter;
        internal Vector3 ShapeHalf;
        internal float AreaRadius;
        internal bool AreaKnown;
        internal bool LocalizedEvent;
        internal bool WeaponSource;
        internal bool Interacted;
        internal Interaction.Touch Touch;
        internal bool MadeByYou;
        internal Transform Player;
        internal bool OwnStep;   // started as the local player's own footstep, so never muffled later either
        internal bool ConvertedPlayer;
        internal bool OldPlayerBypass;
        internal bool SavedAmbientPan;
        internal float OldPlayerBlend;
        internal float OldPlayerMin;
        internal float OldPlayerMax;
        internal float OriginalAmbientPan;
        internal bool Cue;
        /// <summary>
        /// Physical(false) puts this back to 1.
        /// </summary>
        internal float Doppler = 1f;
        /// <summary>
        /// DistanceGain and SourceLevel multiply into the callback's target gain together with the
        /// target and global gains.
        /// </summary>
        internal volatile float DistanceGain = 1f;
        internal volatile float AirDistance;
        /// <summary>
        /// Read by DipFilter; at or below 0.2 dB the dip is switched off.
        /// </summary>
        internal volatile float GroundDipDb;
        internal volatile float GroundDipHz = 350f;
        internal volatile float SourceLevel = 1f;
        /// <summary>
        /// Negative means no reverb mix was saved; ReleaseAll writes a saved value back to the
        /// source and returns this to -1.
        /// </summary>
        internal float OwnReverbMix = -1f;
        internal bool Queued;
        internal int Slot = -1;
        internal int OpenFrame = -1;
        internal float OpenValue;
        internal bool FireLoop;

        /// <summary>
        /// Targets are written from the main thread and m_gain/m_cutoff are the audio thread's
        /// current values, which glide toward them. m_snap starts true, so the first processed
        /// block jumps straight to the targets instead of gliding from unity.
        /// </summary>
        private volatile float m_targetGain = 1f;
        private volatile float m_targetCutoff = 22000f;
        private volatile bool m_snap = true;
        private volatile float m_gain = 1f;
        private volatile float m_cutoff = 22000f;
        /// <summary>
        /// The first MaxChannels entries are the first lowpass stage per channel and the next
        /// MaxChannels the second stage, at index c + MaxChannels.
        /// </summary>
        private readonly float[] m_state = new float[16];
        /// <summary>
        /// Cleared whenever the lowpass state is reset, on enabling, on reactivation and on every
        /// non-HRTF pass through Process.
        /// </summary>
        private volatile bool m_primed;
        private float m_mono;
        private float m_side;
        private float m_mono2;
        private float m_side2;
        [ThreadStatic] private static float[] t_mono;
        private readonly EarState m_ears = new EarState();
        private bool m_placed;
        private bool m_alive;
        /// <summary>
        /// Position in Live, or -1 when not listed, kept in step by the swap removal in OnDestroy.
        /// </summary>
        private int m_liveIndex = -1;
        private volatile bool m_active = true;
        private bool m_physical;
        /// <summary>
        /// The source's authored rolloff, range, curve and doppler, saved while Physical is on and
        /// written back when it goes off.
        /// </summary>
        private AudioRolloffMode m_origMode;
        private AnimationCurve m_origCurve;
        private float m_origMin;
        private float m_origMax;
        private float m_origDoppler;
        /// <summary>
        /// One line-source rolloff curve shared by all instances, built on first use by Line.
        /// </summary>
        private static AnimationCurve s_line;
        private bool m_line;
        /// <summary>
        /// Created on demand by EnsureMeterHistory; the callback copies it to a local once per
        /// call, so a change mid-callback has no effect until the next one.
        /// </summary>
        private volatile AudioMeterHistory m_meterHistory;
        internal float LastInputRms;
        internal float LastOutputRms;
        internal float LastProcessingDb;
        internal long LastDroppedMeterPackets;
        internal long LastMeterSamples;

        /// <summary>
        /// Largest channel count processed; it is also the offset between the two lowpass stages in
        /// m_state.
        /// </summary>
        private const int MaxChannels = 8;
        /// <summary>
        /// Multiplies the cutoff inside each lowpass stage's coefficient in SmoothOcclusion.
        /// </summary>
        private const float Stage = 1.5538f;

        private float GlobalGain
        {
            // Mathf.Lerp clamps the blend to 0..1, so full water ignores the global gain entirely;
            // a global gain of 0.5 at half water gives 0.75.
            get { return Mathf.Lerp(s_globalGain, 1f, InWaterAmount); }
        }

        private float GlobalCutoff
        {
            // Blends the global cutoff toward 22 kHz as InWaterAmount rises, so at full water the
            // global lowpass no longer applies.
            get { return AcousticMath.LogLerp(s_globalCutoff, 22000f, InWaterAmount); }
        }

        /// <summary>
        /// Keeps the previous rate if the reported one is not positive, then pushes the rate to
        /// SpectralPaths and Ears on every call. Filters are re-panned only when the speaker mode
        /// changes between stereo and anything else.
        /// </summary>
        internal static void RefreshOutputFormat()
        {
            int rate = AudioSettings.outputSampleRate;
            if (rate > 0 && rate != s_rate) s_rate = rate;
            SpectralPaths.SetSampleRate(s_rate);
            Ears.Use(s_rate);
            bool stereoOut = AudioSettings.speakerMode == AudioSpeakerMode.Stereo;
            if (stereoOut == s_stereoOut) return;
            s_stereoOut = stereoOut;
            for (int i = 0; i < Live.Count; i++) if (Live[i] != null) Live[i].Pan();
        }

        /// <summary>
        /// Returns the source's existing filter or adds one; adding runs Awake, which registers it
        /// in Live.
        /// </summary>
        internal static AcousticFilter For(AudioSource source)
        {
            return source.GetComponent<AcousticFilter>() ?? source.gameObject.AddComponent<AcousticFilter>();
        }

        /// <summary>
        /// The three values are stored one by one and read by every filter's next callback.
        /// </summary>
        internal static void SetGlobal(float gain, float cutoff, bool active)
        {
            s_globalGain = gain;
            s_globalCutoff = cutoff;
            GlobalActive = active;
        }

        /// <summary>
        /// Each counter is swapped to zero, so a summary covers only the callbacks since the
        /// previous one. Ticks become milliseconds through 1000 / Stopwatch.Frequency: at
        /// 10,000,000 ticks per second, 25,000 ticks reads as 2.5 ms.
        /// </summary>
        internal static string DiagnosticsSummary()
        {
            long total = Interlocked.Exchange(ref s_ticksFull, 0L);
            long plain = Interlocked.Exchange(ref s_ticksPlain, 0L);
            int fullCalls = Interlocked.Exchange(ref s_callsFull, 0);
            int plainCalls = Interlocked.Exchange(ref s_callsPlain, 0);
            int silentCalls = Interlocked.Exchange(ref s_callsSilent, 0);
            long peak = Interlocked.Exchange(ref s_peakCallbackTicks, 0L);
            double each = 1000.0 / Stopwatch.Frequency;
            return "DSP HRTF " + fullCalls + "/" + (total * each).ToString("F1") +
                "ms, plain " + plainCalls + "/" + (plain * each).ToString("F1") +
                "ms, silent bypasses " + silentCalls + ", worst single callback " +
                (peak * each).ToString("F3") + "ms";
        }

        /// <summary>
        /// Returns and zeroes the total ticks together with the call and HRTF-call counts, which
        /// gather on every measured callback.
        /// </summary>
        internal static long TakeTicks(out int calls, out int hrtfCalls)
        {
            calls = Interlocked.Exchange(ref s_calls, 0);
            hrtfCalls = Interlocked.Exchange(ref s_hrtfCalls, 0);
            return Interlocked.Exchange(ref s_ticks, 0L);
        }

        /// <summary>
        /// Awake sets Other when the object has no ZSFX component.
        /// </summary>
        internal enum Kinds : byte { Sfx, Voice, Ocean, Other, Menu, Ambient, Outside, Bow }

        // ----------------------------------------------------------------
        // Air absorption.
        // ----------------------------------------------------------------

        internal volatile float AirCutoff = 22000f;

        internal const int Warm = 0;
        internal const int Cold = 1;
        internal const int Freezing = 2;
        /// <summary>
        /// Indexes Temperatures, Airs and s_airFilters, so it must stay within 0..2 (Warm, Cold,
        /// Freezing).
        /// </summary>
        internal static int AirWeather;
        private static readonly float[] Temperatures = { 19.6f, 12.4f, -8f };
        private static readonly float[][] Airs = new float[3][];   // [warm, cold, freezing] cutoff curves, Hz by 2 m steps
        /// <summary>
        /// Steps of 2 m up to 1000 m give 501 entries in each cutoff table and 501 filters in each
        /// filter set.
        /// </summary>
        private const float AirStep = 2f, AirMax = 1000f, Humidity = 75.6f;
        private const int AirTaps = 16;

        /// <summary>
        /// AirCutoff is the scalar estimate used by EstimatedCompositeCutoff and Explain;
        /// AirDistance drives the FIR in the callback, and it is zero while the air setting is off,
        /// which keeps that FIR bypassed.
        /// </summary>
        internal void SetAir(float dist)
        {
            AirCutoff = AirAt(dist);
            AirDistance = Plugin.Air.Value ? dist : 0f;
        }

        internal void ClearAir()
        {
            AirCutoff = 22000f;
            AirDistance = 0f;
            GroundDipDb = 0f;
        }

        /// <summary>
        /// The setter acts only on a real change, then passes this filter to Directions.Want;
        /// Tracked depends on this flag.
        /// </summary>
        internal bool Placed
        {
            get { return m_placed; }
            set
            {
                if (m_placed == value) return;
                m_placed = value;
                Directions.Want(this);
            }
        }

        /// <summary>
        /// True whenever any stage would change the samples. The gain and cutoff thresholds match
        /// the bypass test in Process, and GlobalActive alone forces work.
        /// </summary>
        internal bool NeedsWork
        {
            get
            {
                return m_hrtf || m_gain < 0.999f || m_cutoff < 20000f || m_targetGain < 0.999f || m_targetCutoff < 20000f ||
                    AirDistance > 1.5f || GroundDipDb > 0.2f || DistanceGain < 0.999f || DistanceGain > 1.001f ||
                    SourceLevel < 0.999f || SourceLevel > 1.001f || GlobalActive;
            }
        }

        internal static float AirAt(float dist)
        {
            // Read per call: the setting changes live, and this is a lookup.
            if (!Plugin.Air.Value) return 22000f;
            // Each weather's table is built on first use and kept.
            float[] c = Airs[AirWeather] ?? (Airs[AirWeather] = AirTable(Temperatures[AirWeather], Humidity));
            // The distance is clamped to 0..1000 m in 2 m steps, and the index is capped so i + 1
            // stays valid. At 5 m, x = 2.5 and the result lies halfway between the 4 m and 6 m
            // entries; at 1000 m, i = 499 with a fraction of 1, which gives the last entry.
            float x = Mathf.Clamp(dist, 0f, AirMax) / AirStep;
            int i = Mathf.Min((int)x, c.Length - 2);
            return Mathf.Lerp(c[i], c[i + 1], x - i);
        }

        // Bisection, 40 steps, for the frequency at which the loss over the
        // distance reaches 3 dB; 22 kHz where even that loses less.
        private static float[] AirTable(float celsius, float humidity)
        {
            // Temperatures are in Celsius, so they are turned into kelvin for AirAbsorption.
            double K = celsius + 273.15;
            var table = new float[(int)(AirMax / AirStep) + 1];
            for (int i = 0; i < table.Length; i++)
            {
                float dist = i * AirStep;
                double bot = 20.0, top = 22000.0;
                // At 0 m no loss reaches 3 dB, so the first entry is always 22 kHz.
                if (AirAbsorption(top, K, humidity) * dist < 3.0)
                {
                    table[i] = 22000f;
                    continue;
                }
                // The bisection splits at the geometric mean, halving the frequency ratio on each
                // step, and keeps bot as the highest frequency still under 3 dB. Forty halvings of
                // the 20 Hz to 22 kHz span leave a negligible bracket.
                for (int s = 0; s < 40; s++)
                {
                    double mid = System.Math.Sqrt(bot * top);
                    if (AirAbsorption(mid, K, humidity) * dist < 3.0) bot = mid; else top = mid;
                }
                table[i] = (float)bot;
            }
            return table;
        }

        /// <summary>
        /// One filter set for one weather at one sample rate: 16 taps for each 2 m step, the taps
        /// in use per step, and the distance in metres below which the FIR is skipped.
        /// </summary>
        private sealed class AirFilters
        {
            internal int Rate;
            internal float[] Taps;          // 16 taps per 2 m step
            internal byte[] Count;          // taps in use per step, multiples of 4
            internal float Bypass;
        }

        /// <summary>
        /// s_airFilters caches one set per weather. s_airMaking is 0 or 1, so at most one build is
        /// queued at a time. s_airLast is the set most recently handed to the callback.
        /// </summary>
        private static readonly AirFilters[] s_airFilters = new AirFilters[3];
        private static int s_airMaking;
        private static volatile AirFilters s_airLast;
        /// <summary>
        /// Whether this instance's FIR ran on the last callback; coming back on clears its history
        /// so stale samples are not mixed in.
        /// </summary>
        private bool m_airOn;
        [ThreadStatic] private static float[] t_air;

        /// <summary>
        /// Called from the audio callback. It returns the cached set for the current weather and
        /// rate, or else queues one build and returns the last set handed out if that one matches
        /// the rate. A null return makes AirFilter bypass. While another weather's build is
        /// pending, no new build is queued until a later call finds the flag clear.
        /// </summary>
        private static AirFilters AirFiltersNow()
        {
            int w = AirWeather, rate = s_rate;
            var done = s_airFilters[w];
            if (done != null && done.Rate == rate) return s_airLast = done;
            // Make the filters for this weather on a pool thread, off the audio callback.
            if (Interlocked.Exchange(ref s_airMaking, 1) == 0)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { s_airFilters[w] = MakeAirFilters(Temperatures[w], Humidity, rate); }
                    finally { Interlocked.Exchange(ref s_airMaking, 0); }
                });
            // Until it is ready, keep the last ones made. Null before the first.
            var last = s_airLast;
            return last != null && last.Rate == rate ? last : null;
        }

        // Minimum-phase filters for the absorption, one per 2 m step, each cut
        // to the shortest prefix of four, eight or twelve taps that stays within
        // 0.1 dB of the full sixteen.
        private static AirFilters MakeAirFilters(float celsius, float humidity, int rate)
        {
            // The table holds the wanted log magnitude per bin: each bin k at k * rate / 1024 Hz
            // gets its loss per metre in dB, divided by 8.686 to give the natural log of
            // amplitude, and negated because it is a loss.
            double K = celsius + 273.15;
            // Loss per metre as the natural log of amplitude.
            var spectrum = new double[1024];
            var scratch = new double[1024];
            for (int k = 0; k <= 512; k++)
            {
                double ln = -AirAbsorption(k * (double)rate / 1024, K, humidity) / 8.686;
                spectrum[k] = ln;
                if (k > 0 && k < 512) spectrum[1024 - k] = ln;   // Hermitian: a real impulse
            }
            Ears.Fft(spectrum, scratch, true);                   // cepstrum
            // Keeping c0 and c512, doubling 1..511 and leaving the rest at zero turns the cepstrum
            // into a causal one with the same magnitude and minimum phase.
            var folded = new double[1024];           // folded into a causal, minimum-phase cepstrum
            folded[0] = spectrum[0];
            folded[512] = spectrum[512];
            for (int i = 1; i < 512; i++) folded[i] = 2 * spectrum[i];
            // 501 distance steps, each with 16 taps.
            int cutoffs = (int)(AirMax / AirStep) + 1;
            var taps = new float[cutoffs * AirTaps];
            var counts = new byte[cutoffs];
            // Bands sit a semitone apart from 100 Hz up to 16 kHz and below 0.45 of the rate; at
            // 48 kHz that is 88 bands, up to about 15.2 kHz. The cosine and sine of each tap's
            // phase at each band are computed once, so AirShape can evaluate responses cheaply.
            int bands = 0;
            var bandLoss = new double[90];
            var bandCos = new double[90 * AirTaps];
            var bandSin = new double[90 * AirTaps];
            for (double hz = 100; hz <= 16001 && hz < 0.45 * rate; hz *= System.Math.Pow(2, 1.0 / 12))
            {
                bandLoss[bands] = AirAbsorption(hz, K, humidity);
                for (int tap = 0; tap < AirTaps; tap++)
                {
                    double theta = 2 * System.Math.PI * hz / rate * tap;
                    bandCos[bands * AirTaps + tap] = System.Math.Cos(theta);
                    bandSin[bands * AirTaps + tap] = System.Math.Sin(theta);
                }
                bands++;
            }
            var small = new double[AirTaps];
            var best = new double[AirTaps];
            for (int i = 0; i < cutoffs; i++)
            {
                // Loss in log amplitude is linear in distance, so the cepstrum is scaled by the
                // distance. It is then transformed to a complex log spectrum, exponentiated and
                // transformed again, which leaves the minimum-phase impulse in spectrum; its first
                // sixteen samples are the candidate taps.
                double dist = i * AirStep;
                for (int k = 0; k < 1024; k++) { spectrum[k] = folded[k] * dist; scratch[k] = 0; }
                Ears.Fft(spectrum, scratch, false);
                for (int k = 0; k < 1024; k++)
                {
                    double m = System.Math.Exp(spectrum[k]), ph = scratch[k];
                    spectrum[k] = m * System.Math.Cos(ph);
                    scratch[k] = m * System.Math.Sin(ph);
                }
                Ears.Fft(spectrum, scratch, true);
                // The worst-band error of the full sixteen taps, against which shorter prefixes
                // are judged.
                double full = AirShape(spectrum, AirTaps, dist, bandCos, bandSin, bandLoss, bands, best);
                int n = AirTaps;
                // Tries 4, then 8, then 12 taps and keeps the first within 0.1 dB of the full
                // error. If sixteen taps miss by 0.3 dB, four taps at 0.9 dB and eight at 0.35 dB,
                // eight are kept.
                for (int m = 4; m < AirTaps; m += 4)
                {
                    if (AirShape(spectrum, m, dist, bandCos, bandSin, bandLoss, bands, small) <= full + 0.1)
                    {
                        n = m;
                        System.Array.Copy(small, best, AirTaps);
                        break;
                    }
                }
                if (n == AirTaps) AirShape(spectrum, AirTaps, dist, bandCos, bandSin, bandLoss, bands, best);
                counts[i] = (byte)n;
                // Taps are stored step by step, sixteen per step; entries past the count are zero
                // because AirShape zeroes them.
                for (int k = 0; k < AirTaps; k++) taps[i * AirTaps + k] = (float)best[k];
            }
            // Bypassed below the distance at which the top band loses half a decibel.
            double atTop = AirAbsorption(System.Math.Min(16000.0, 0.45 * rate), K, humidity);

            return new AirFilters
            {
                Rate = rate,
                Taps = taps,
                Count = counts,
                Bypass = (float)(0.5 / atTop)
            };
        }

        // Tapers the last quarter of the first n taps, normalizes them to unit
        // sum, and returns the worst deviation in dB from the wanted loss over
        // the bands that are not wanted below -40 dB.
        private static double AirShape(double[] re, int n, double d,
            double[] bandCos, double[] bandSin, double[] bandLoss, int bands, double[] h)
        {
            // The taper covers a quarter of the prefix, at least one tap. For n = 16 the taps
            // 12..15 are weighted by a raised cosine at 0.2, 0.4, 0.6 and 0.8 of a half period,
            // which gives about 0.90, 0.65, 0.35 and 0.10.
            int w = Math.Max(1, n / 4);
            double sum = 0;
            for (int i = 0; i < AirTaps; i++)
            {
                h[i] = i < n ? re[i] * (i < n - w
                    ? 1 : 0.5 + 0.5 * System.Math.Cos(System.Math.PI * (i - (n - w) + 1) / (w + 1))) : 0;
                sum += h[i];
            }
            double worst = 0;
            // Unit sum makes the response exactly 0 dB at DC, so the lowest frequencies keep their
            // level.
            for (int i = 0; i < AirTaps; i++) h[i] /= sum;
            for (int j = 0; j < bands; j++)
            {
                // The wanted response in dB at this band is negative; bands that should fall below
                // -40 dB are left out of the error.
                double want = -bandLoss[j] * d;
                if (want < -40.0) continue;
                // Evaluates the FIR at the band frequency as the sum of each tap times e to the
                // minus j theta; 10 log10 of the squared magnitude is compared with the wanted dB.
                double c = 0, s = 0;
                for (int i = 0; i < n; i++)
                {
                    c += h[i] * bandCos[j * AirTaps + i];
                    s -= h[i] * bandSin[j * AirTaps + i];
                }
                worst = Math.Max(worst, Math.Abs(10 * Math.Log10(c * c + s * s) - want));
            }
            return worst;
        }

        private static double AirAbsorption(double f, double T, double rh)
        {
            // ISO 9613-1.
            double f2 = f * f;
            // Returns the loss in dB per metre at f hertz for temperature T in kelvin and relative
            // humidity rh in percent. AirTable, MakeAirFilters and the bypass distance all depend
            // on it rising with frequency.
            double pa = rh * System.Math.Pow(10, -6.8346 * System.Math.Pow(273.16 / T, 1.261) + 4.6151);
            double frO = 24 + 40400 * pa * (0.02 + pa) / (0.391 + pa);
            double frN = System.Math.Pow(T / 293.15, -0.5) *
                (9 + 280 * pa * System.Math.Exp(-4.17 * (System.Math.Pow(T / 293.15, -1.0 / 3) - 1)));
            double lnA = f2 * (1.84e-11 * System.Math.Pow(T / 293.15, 0.5) +
                System.Math.Pow(T / 293.15, -2.5) *
                    (0.01275 * System.Math.Exp(-2239.1 / T) / (frO + f2 / frO) +
                     0.1068 * System.Math.Exp(-3352 / T) / (frN + f2 / frN)));
            return 8.686 * lnA;     // nepers → dB
        }

        // ----------------------------------------------------------------
        // Stereo width.
        // ----------------------------------------------------------------

        internal volatile float Width;
        /// <summary>
        /// Derived from the authored spread: 150 degrees or less gives 0, 180 gives 1, and 165
        /// gives 0.5.
        /// </summary>
        internal float BaseWidth;
        /// <summary>
        /// The direction set by SetDirection, starting straight ahead at (0, 0, 1).
        /// </summary>
        private volatile float m_dx, m_dy, m_dz = 1f;
        /// <summary>
        /// Negative until TakePanning captures the source's own spread.
        /// </summary>
        internal float BaseSpread = -1f;
        internal volatile float RouteSpread;
        private volatile bool m_hrtf;
        internal volatile bool Stereo = true;
        /// <summary>
        /// A real change passes the filter to Directions.Want and re-pans, because the spread
        /// depends on this flag.
        /// </summary>
        internal bool Hrtf
        {
            get { return m_hrtf; }
            set
            {
                if (m_hrtf == value) return;
                m_hrtf = value;
                Directions.Want(this);
                Pan();
            }
        }

        /// <summary>
        /// The authored spread is captured only once, so later calls do not take in the 180 degrees
        /// that Pan itself writes.
        /// </summary>
        internal void TakePanning(float ownSpread)
        {
            if (Source == null) return;
            if (BaseSpread < 0f)
            {
                BaseSpread = ownSpread;
                BaseWidth = Mathf.Clamp01((ownSpread - 150f) / 30f);
                Width = BaseWidth;
            }
            Pan();
        }

        /// <summary>
        /// Uses 180 degrees only while HRTF is on, the component is enabled and active, and output
        /// is stereo; otherwise it restores the captured spread. The source is written only when
        /// the value differs.
        /// </summary>
        private void Pan()
        {
            if (Source == null || BaseSpread < 0f) return;
            float spread = m_hrtf && enabled && m_active && s_stereoOut ? 180f : BaseSpread;
            if (Source.spread != spread) Source.spread = spread;
        }

        // ----------------------------------------------------------------
        // Air filter: up to sixteen taps, interpolated between the 2 m steps.
        // ----------------------------------------------------------------
        private float m_airDist = -1f;
        /// <summary>
        /// The number of four-tap groups in use, 1 to 4, taken from the larger count of the two
        /// steps being blended.
        /// </summary>
        private int m_airGroups = 4;
        /// <summary>
        /// The interpolated taps stored in reverse, so Air can multiply them forward against the
        /// oldest-to-newest samples.
        /// </summary>
        private readonly float[] m_airTaps = new float[AirTaps];
        /// <summary>
        /// Fifteen past input samples for each of up to eight channels.
        /// </summary>
        private readonly float[] m_airHistory = new float[120];
        private float m_dipDb;
        private float m_dipHz = 350f;
        private bool m_dipOn;
        /// <summary>
        /// Five biquad coefficients b0, b1, b2, a1, a2, already divided by a0, and two state values
        /// per channel.
        /// </summary>
        private readonly float[] m_dip = new float[5];
        private readonly float[] m_dipState = new float[16];

        private bool AirFilter(int frames, bool restart)
        {
            var f = AirFiltersNow();
            float target = AirDistance;
            // Glides the distance toward AirDistance; a restart or first use jumps straight to it.
            m_airDist = restart || m_airDist < 0 ? target : m_airDist + (target - m_airDist) * Glide(frames);
            if (f == null || m_airDist <= f.Bypass)
            {
                m_airOn = false;
                return false;
            }
            // History is cleared when the FIR comes back on, so it starts from silence rather than
            // old samples.
            if (!m_airOn || restart) { Array.Clear(m_airHistory, 0, m_airHistory.Length); m_airOn = true; }
            // Blends between neighbouring 2 m steps: at 7 m, i = 3 and frac = 0.5, so each tap is
            // the mean of the 6 m and 8 m taps.
            float x = Mathf.Min(m_airDist, AirMax) / AirStep;
            int n = f.Taps.Length / AirTaps;
            int i = Mathf.Min((int)x, n - 2);
            float frac = x - i;
            var taps = f.Taps;
            for (int k = 0, o = i * AirTaps; k < AirTaps; k++, o++) m_airTaps[15 - k] = taps[o] + (taps[o + AirTaps] - taps[o]) * frac;
            // Taking the larger count keeps every nonzero tap of both steps being blended.
            m_airGroups = Math.Max(f.Count[i], f.Count[i + 1]) / 4;
            return true;
        }

        private bool DipFilter(int frames, bool restart)
        {
            // The dip level glides linearly and its frequency in the log domain, at the same rate
            // as the gain.
            float dB = GroundDipDb, hz = GroundDipHz;
            float fg = Glide(frames);
            if (restart)
            {
                m_dipDb = dB; m_dipHz = hz;
            }
            else
            {
                m_dipDb += (dB - m_dipDb) * fg;
                m_dipHz = Mathf.Exp(Mathf.Lerp(Mathf.Log(m_dipHz), Mathf.Log(hz), fg));     // octaves move even
            }
            // At or below 0.2 dB the dip is off; coming back on clears its state.
            if (m_dipDb < 0.2f) { m_dipOn = false; return false; }
            if (!m_dipOn || restart)
            {
                Array.Clear(m_dipState, 0, m_dipState.Length);
                m_dipOn = true;
            }
            // RBJ peaking cut of m_dipDb at m_dipHz, normalized by a0; the
            // frequency is capped below Nyquist.
            float a = Mathf.Pow(10, -m_dipDb / 40);
            // Capping at 0.45 of the rate keeps the angle below pi; at 48 kHz the cap is 21.6 kHz.
            float th = 6.2831855f * Mathf.Min(m_dipHz, 0.45f * s_rate) / s_rate;
            float alpha = Mathf.Sin(th) / 1.4f;
            float cos = Mathf.Cos(th), a0 = 1 + alpha / a;
            m_dip[0] = (1 + alpha * a) / a0;
            m_dip[1] = -2 * cos / a0;
            m_dip[2] = (1 - alpha * a) / a0;
            m_dip[3] = -2 * cos / a0;
            m_dip[4] = (1 - alpha / a) / a0;
            return true;
        }

        private static unsafe void Dip(float* x, int stride, int frames, float* c, float* state)
        {
            // A transposed direct-form-II biquad over one channel of interleaved data; z1 and z2
            // carry across callbacks so blocks join without clicks.
            float b0 = c[0], b1 = c[1], b2 = c[2], a1 = c[3], a2 = c[4];
            float z1 = state[0], z2 = state[1];
            for (int i = 0, j = 0; i < frames; i++, j += stride)
            {
                float input = x[j];
                float output = b0 * input + z1;
                z1 = b1 * input - a1 * output + z2;
                z2 = b2 * input - a2 * output;
                x[j] = output;
            }
            state[0] = z1;
            state[1] = z2;
        }

        // Runs the reversed taps forward over the block, with the previous
        // fifteen samples of the channel carried in history. Groups of four
        // taps past the count in use are skipped.
        private static unsafe void Air(float* x, int stride, int frames, float* taps, float* history, int groups)
        {
            // A thread-local buffer holds 15 history samples followed by the block, so output i is
            // the dot product of the reversed taps with b[i..i+15]. The top group t3 meets the
            // newest four samples; lower group counts drop the oldest samples, whose taps are zero
            // past the count.
            float[] buffer = t_air;
            // The buffer only grows, to the largest block seen on this thread.
            if (buffer == null || buffer.Length < 15 + frames) t_air = buffer = new float[15 + frames];
            fixed (float* b = buffer)
            {
                for (int i = 0; i < 15; i++) b[i] = history[i];
                for (int i = 0; i < frames; i++) b[15 + i] = x[i * stride];
                // Reads the taps as four Vector4s, so taps must point at sixteen floats.
                var t0 = *(System.Numerics.Vector4*)taps;
                var t1 = *(System.Numerics.Vector4*)(taps + 4);
                var t2 = *(System.Numerics.Vector4*)(taps + 8);
                var t3 = *(System.Numerics.Vector4*)(taps + 12);
                if (groups <= 1)
                {
                    for (int i = 0; i < frames; i++)
                    {
                        var s = t3 * *(System.Numerics.Vector4*)(b + i + 12);
                        x[i * stride] = s.X + s.Y + s.Z + s.W;
                    }
                }
                else if (groups == 2)
                {
                    for (int i = 0; i < frames; i++)
                    {
                        float* p = b + i;
                        var s = t2 * *(System.Numerics.Vector4*)(p + 8) + t3 * *(System.Numerics.Vector4*)(p + 12);
                        x[i * stride] = s.X + s.Y + s.Z + s.W;
                    }
                }
                else if (groups == 3)
                {
                    for (int i = 0; i < frames; i++)
                    {
                        float* p = b + i;
                        var s = t1 * *(System.Numerics.Vector4*)(p + 4) + t2 * *(System.Numerics.Vector4*)(p + 8) +
                            t3 * *(System.Numerics.Vector4*)(p + 12);
                        x[i * stride] = s.X + s.Y + s.Z + s.W;
                    }
                }
                else
                {
                    for (int i = 0; i < frames; i++)
                    {
                        float* p = b + i;
                        var s = t0 * *(System.Numerics.Vector4*)p + t1 * *(System.Numerics.Vector4*)(p + 4) +
                            t2 * *(System.Numerics.Vector4*)(p + 8) + t3 * *(System.Numerics.Vector4*)(p + 12);
                        x[i * stride] = s.X + s.Y + s.Z + s.W;
                    }
                }
                // Saves the block's last fifteen inputs, not outputs, since the FIR needs past
                // input.
                for (int i = 0; i < 15; i++) history[i] = b[frames + i];
            }
        }

        // ----------------------------------------------------------------
        // Lifetime and control.
        // ----------------------------------------------------------------

        internal bool Alive
        {
            get { return m_alive; }
        }

        internal bool Tracked
        {
            // True for a live filter that is either spatialized or placed.
            get { return m_alive && (m_hrtf || m_placed); }
        }

        private void Awake()
        {
            // Registers in Live and records its slot, so OnDestroy can remove it in constant time.
            s_rate = AudioSettings.outputSampleRate;
            SpectralPaths.SetSampleRate(s_rate);
            Source = GetComponent<AudioSource>();
            // Sources without a ZSFX component are classed as Other.
            if (GetComponent<ZSFX>() == null) Kind = Kinds.Other;
            m_alive = true;
            m_liveIndex = Live.Count;
            Live.Add(this);
            Directions.Want(this);
        }

        private void OnDestroy()
        {
            m_alive = false;
            // Swap removal: with Live [A, B, C] and B at slot 1, C moves into slot 1 and takes
            // index 1, and the list becomes [A, C]. A stale index falls back to a linear Remove.
            if (m_liveIndex >= 0 && m_liveIndex < Live.Count && (object)Live[m_liveIndex] == (object)this)
            {
                int last = Live.Count - 1;
                AcousticFilter moved = Live[last];
                Live[m_liveIndex] = moved;
                moved.m_liveIndex = m_liveIndex;
                Live.RemoveAt(last);
            }
            else
            {
                Live.Remove(this);
            }
            m_liveIndex = -1;
            Directions.Want(this);
        }

        internal bool Active
        {
            get { return m_active; }
            set
            {
                if (m_active == value) return;
                m_active = value;
                // Reactivation clears m_primed; re-panning follows because the spread depends on
                // m_active.
                if (value) m_primed = false;
                Pan();
            }
        }

        private void OnEnable()
        {
            // Enabling clears m_primed and re-pans, because the spread depends on enabled.
            m_primed = false;
            Pan();
        }

        private void OnDisable()
        {
            Pan();
        }

        internal void Set(float gain, float cutoff, bool snap)
        {
            // When debug logging is on, the old and new targets are traced before they are
            // overwritten.
            if (Plugin.DebugLog != null && Plugin.DebugLog.Value)
                AcousticTrace.Record(this, m_targetGain, m_targetCutoff, gain, cutoff);
            m_targetGain = gain;
            m_targetCutoff = cutoff;
            // A snap only sets the flag, and Process clears it; a later call without snap does not
            // cancel one still pending.
            if (snap) m_snap = true;
            if (FastGeometryResponse) FastGeometryResponse = false;
        }

        internal float TargetGain
        {
            get { return m_targetGain; }
        }

        internal float TargetCutoff
        {
            get { return m_targetCutoff; }
        }

        internal float DspGain
        {
            get { return m_gain; }
        }

        internal float DspCutoff
        {
            get { return m_cutoff; }
        }

        internal float EstimatedCompositeGain
        {
            // The same product the callback glides toward, read from the targets rather than the
            // current DSP values.
            get { return m_targetGain * GlobalGain * DistanceGain * SourceLevel; }
        }

        internal float EstimatedCompositeCutoff
        {
            get { return Mathf.Min(m_targetCutoff, Mathf.Min(GlobalCutoff, AirCutoff)); }
        }

        internal void SetDirection(Vector3 d)
        {
            // The three parts are stored one by one, so the audio thread may read a mix of old and
            // new parts within one callback.
            m_dx = d.x;
            m_dy = d.y;
            m_dz = d.z;
        }

        internal static void ReleaseHrtf()
        {
            // Turns HRTF off, writes back each captured spread and forgets it, so the next
            // TakePanning captures it again.
            foreach (AcousticFilter filter in Live)
            {
                if (filter == null) continue;
                filter.Hrtf = false;
                if (filter.BaseSpread >= 0f && filter.Source != null) filter.Source.spread = filter.BaseSpread;
                filter.BaseSpread = -1f;
            }
        }

        internal static void ReleaseAll()
        {
            // HRTF is released first, so spreads are restored before the loop below clears each
            // filter's other state and disables it; the Budget is then cleared.
            ReleaseHrtf();
            foreach (AcousticFilter filter in Live)
            {
                if (filter == null) continue;
                // Targets return to unity and 22 kHz without a snap.
                filter.Set(1f, 22000f, false);
                filter.DistanceGain = 1f;
                filter.ClearAir();
                filter.Placed = false;
                // A negative stamp has no measure behind it: on again, every sound is measured anew.
                filter.CheckedGen = -1;
                filter.RouteSpread = 0f;
                filter.AnalyticActive = false;
                filter.AnalyticPoseValid = false;
                filter.AnalyticHasPortal = false;
                filter.AnalyticWall = null;
                filter.AnalyticIndirectGain = 0f;
                filter.Physical(false, false);
                if (filter.OwnReverbMix >= 0f && filter.Source != null)
                {
                    filter.Source.reverbZoneMix = filter.OwnReverbMix;
                    filter.OwnReverbMix = -1f;
                }
                filter.SourceLevel = 1f;
                filter.InWaterAmount = 0f;
                if (filter.enabled) filter.enabled = false;
            }
            Budget.Clear();
        }

        internal string Explain()
        {
            return "gain " + m_targetGain.ToString("F2") + ", cut " + m_targetCutoff.ToString("F0") +
                ", air " + AirCutoff.ToString("F0") + ", distance " + DistanceGain.ToString("F2") +
                (SourceLevel < 0.999f ? ", level " + (20f * Mathf.Log10(Mathf.Max(1e-05f, SourceLevel))).ToString("F0") + " dB" : "") +
                (m_physical ? " (game's range " + m_origMax.ToString("F0") + " m)" : "") +
                ", width " + Width.ToString("F2") +
                (Source != null
                    ? ", " + Source.rolloffMode + " " + Source.minDistance.ToString("F0") + "-" + Source.maxDistance.ToString("F0") + " m"
                    : "");
        }

        internal float PastRange(float dist)
        {
            // Beyond the authored range, while Physical is on, the ratio of range to distance is
            // returned: range 40 m at 80 m gives 0.5. FireLoop sources and distances within range
            // give 1.
            if (!m_physical || FireLoop || m_origMax <= 0f || dist <= m_origMax) return 1f;
            return m_origMax / dist;
        }

        internal float AuthoredMaxDistance
        {
            get
            {
                // While Physical is on the source's maxDistance is replaced, so the saved authored
                // value is reported.
                if (m_physical) return m_origMax;
                return Source != null ? Source.maxDistance : 0f;
            }
        }

        // Rolloff of a line source: inverse square root of the distance past
        // 1/200 of the range, over 40 logarithmically spaced keys.
        private static AnimationCurve Line()
        {
            // Forty keys spaced logarithmically from 1/200 to 1 of the range, valued min(1,
            // sqrt(0.005 / x)): 1 at 1/200 and about 0.071 at the far end.
            if (s_line != null) return s_line;
            var keys = new Keyframe[40];
            for (int i = 0; i < keys.Length; i++)
            {
                float x = Mathf.Pow(200f, i / (keys.Length - 1f)) / 200f;
                keys[i] = new Keyframe(x, Mathf.Min(1f, Mathf.Sqrt(0.005f / x)));
            }
            s_line = new AnimationCurve(keys);
            for (int i = 0; i < keys.Length; i++) s_line.SmoothTangents(i, 0f);
            return s_line;
        }

        internal void Physical(bool on, bool line = false)
        {
            // No change when the requested state already holds, including the line flag when on.
            // Switching the line flag while on restores the authored settings first, so the saved
            // values stay the authored ones.
            if (Source == null || on == m_physical && (!on || line == m_line)) return;
            if (on && m_physical) Physical(false, false);
            if (on)
            {
                m_origMode = Source.rolloffMode;
                m_origCurve = m_origMode == AudioRolloffMode.Custom ? Source.GetCustomCurve(AudioSourceCurveType.CustomRolloff) : null;
                m_origMin = Source.minDistance;
                m_origMax = Source.maxDistance;
                m_origDoppler = Source.dopplerLevel;
                // Doppler is switched off while Physical is on and restored when it goes off.
                Source.dopplerLevel = 0f;
                Source.minDistance = Mathf.Max(0.5f, m_origMin);
                // The range becomes the minimum, at least 0.5 m, times 200: a 2 m minimum gives 2
                // to 400 m, which matches the 1/200 start of the line curve.
                Source.maxDistance = Mathf.Max(0.5f, m_origMin) * 200f;
                if (line)
                {
                    Source.rolloffMode = AudioRolloffMode.Custom;
                    Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Line());
                }
                else
                {
                    Source.rolloffMode = AudioRolloffMode.Logarithmic;
                }
                m_line = line;
            }
            else
            {
                // Restores the authored settings and resets Doppler; a pitch written elsewhere is
                // put back to OtherBase when known.
                if (m_origCurve != null) Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, m_origCurve);
                Source.rolloffMode = m_origMode;
                Source.minDistance = m_origMin;
                Source.maxDistance = m_origMax;
                Source.dopplerLevel = m_origDoppler;
                m_origCurve = null;
                Doppler = 1f;
                if (OtherPitchKnown)
                {
                    Source.pitch = OtherBase;
                    OtherPitchKnown = false;
                }
            }
            m_physical = on;
        }

        internal static string Format()
        {
            return (s_channels > 0
                    ? "filter sees " + s_channels + " channel(s), " + s_length + " samples per buffer at " + s_rate + " Hz"
                    : "filter not run yet") +
                ", " + Live.Count + " sounds known";
        }

        internal void EnsureMeterHistory()
        {
            // Metering applies only to filters that have a history, created here on demand.
            if (m_meterHistory == null) m_meterHistory = new AudioMeterHistory();
        }

        internal void ReadMeterHistory(out double input, out double output, out long samples, out long dropped)
        {
            AudioMeterHistory history = m_meterHistory;
            // A filter without a history reports zeros.
            if (history == null)
            {
                input = output = 0d;
                samples = dropped = 0L;
                return;
            }
            history.Read(out input, out output, out samples, out dropped);
        }

        private static double Energy(float[] d)
        {
            // The sum of squares over the whole interleaved buffer, all channels together.
            double sum = 0d;
            for (int i = 0; i < d.Length; i++) sum += d[i] * d[i];
            return sum;
        }

        private unsafe void OnAudioFilterRead(float[] data, int channels)
        {
            // The fast path runs without Diagnostics or Meter. Both it and the measured path write
            // silence when the current and target gain are below 1e-4, about -80 dB. They then
            // take the gain to its target and clear the lowpass state, so the next audible block
            // starts from rest.
            if (!m_active) return;
            var meterHistory = m_meterHistory;
            bool meter = Meter && meterHistory != null;
            bool diagnostics = Diagnostics;
            if (!diagnostics && !meter)
            {
                // Zero gain with no glide in progress: write silence and skip the filter.
                float fastTarget = m_targetGain * GlobalGain * DistanceGain * SourceLevel;
                if (m_gain < 0.0001f && fastTarget < 0.0001f)
                {
                    Array.Clear(data, 0, data.Length);
                    m_gain = fastTarget;
                    Array.Clear(m_state, 0, m_state.Length);
                    m_primed = false;
                    return;
                }
                Process(data, channels);
                return;
            }
            // Timing starts before the input energy is measured and ends after publishing, so
            // meter work counts in the total.
            long start = Stopwatch.GetTimestamp();
            double inputEnergy = meter ? Energy(data) : 0d;
            float target = m_targetGain * GlobalGain * DistanceGain * SourceLevel;
            bool zero = m_gain < 0.0001f && target < 0.0001f;
            long processed;
            if (zero)
            {
                Array.Clear(data, 0, data.Length);
                m_gain = target;
                Array.Clear(m_state, 0, m_state.Length);
                m_primed = false;
                processed = Stopwatch.GetTimestamp();
            }
            else
            {
                Process(data, channels);
                processed = Stopwatch.GetTimestamp();
            }
            if (meter) meterHistory.Publish(inputEnergy, Energy(data), data.Length);
            long end = Stopwatch.GetTimestamp();
            if (diagnostics)
            {
                long elapsed = end - start;
                // A compare-and-swap loop raises the shared peak: it retries until its own write
                // wins or another thread has stored a value at least as large.
                long peak = Interlocked.Read(ref s_peakCallbackTicks);
                while (elapsed > peak)
                {
                    long old = Interlocked.CompareExchange(ref s_peakCallbackTicks, elapsed, peak);
                    if (old == peak) break;
                    peak = old;
                }
            }
            Interlocked.Add(ref s_ticks, end - start);
            Interlocked.Increment(ref s_calls);
            // A call counts as HRTF only when HRTF is on, the buffer is stereo and the block is
            // not silent.
            bool full = m_hrtf && channels == 2;
            if (full && !zero) Interlocked.Increment(ref s_hrtfCalls);
            if (diagnostics)
            {
                // Silent callbacks are counted apart from real work.
                if (zero) Interlocked.Increment(ref s_callsSilent);
                else if (full) { Interlocked.Add(ref s_ticksFull, processed - start); Interlocked.Increment(ref s_callsFull); }
                else { Interlocked.Add(ref s_ticksPlain, processed - start); Interlocked.Increment(ref s_callsPlain); }
            }
        }

        private unsafe void Process(float[] data, int channels)
        {
            s_channels = channels;
            s_length = data.Length;
            // A callback that cannot be deinterleaved (more than MaxChannels, or a length
            // the count does not divide) is passed through untouched.
            if (channels <= 0 || channels > MaxChannels || data.Length < channels || data.Length % channels != 0) return;

            // The target gain is the product of all gains; the target cutoff is the lower of the
            // per-sound and global cutoffs.
            float tg = m_targetGain * GlobalGain * DistanceGain * SourceLevel;
            float tc = m_targetCutoff;
            float gc = GlobalCutoff;
            if (gc < tc) tc = gc;
            bool restart = false;

            if (m_snap)
            {
                m_snap = false;
                m_gain = tg;
                m_cutoff = tc;
                for (int i = 0; i < m_state.Length; i++) m_state[i] = 0;
                m_primed = false;
                restart = true;                     // the air and dip filters restart at their targets
            }

            if (channels <= 0 || channels > MaxChannels) return;

            // Stereo HRTF sources go wholly to Spatialize with these targets and skip the steps
            // below.
            if (m_hrtf && channels == 2)
            {
                Spatialize(data, channels, tg, tc);
                return;
            }

            int frames = data.Length / channels;
            // Both stages are updated before the bypass test, so their glides and restart state
            // advance on every block.
            bool airOn = AirFilter(frames, restart);
            bool dipOn = DipFilter(frames, restart);
            m_primed = false;
            // These thresholds mirror NeedsWork and the open-lowpass test in SmoothOcclusion. All
            // must hold, or a glide still in progress, or a level above unity, would be cut short.
            if (!airOn && !dipOn && m_gain >= 0.999f && m_gain <= 1.001f && tg >= 0.999f && tg <= 1.001f
                && m_cutoff >= 20000f && tc >= 20000f)
            {
                // Still at unity and wide open: the samples pass unchanged. The state
                // stays at the last input, so the next callback out of bypass starts there.
                for (int c = 0; c < channels && data.Length >= channels; c++)
                {
                    // Both lowpass stages are set to the channel's last sample, so leaving bypass
                    // continues without a step.
                    m_state[c] = m_state[c + MaxChannels] = data[data.Length - channels + c];
                }
                return;
            }

            // A buffer-wide gain ramp from g0 to g1 and one lowpass coefficient are computed for
            // the block.
            SmoothOcclusion(frames, tg, tc, out float g0, out float g1, out float a);
            float invFrames = 1f / frames;
            float dg = g1 - g0;
            fixed (float* p = data)
            fixed (float* st = m_state)
            {
                int idx = 0;
                for (int n = 0; n < frames; n++)
                {
                    // Linear gain ramp: with g0 0.5, g1 0.6 and 512 frames, frame 256 gets 0.55.
                    // The last frame falls just short of 0.6, and the next block starts there.
                    float g = g0 + dg * n * invFrames;
                    for (int c = 0; c < channels; ++c)
                    {
                        // The two cascaded one-pole stages share coefficient a; at a = 1 each
                        // stage just copies its input.
                        st[c] += a * (p[idx] - st[c]);                  // occlusion lowpass
                        float filtered = st[c];
                        st[c + MaxChannels] += a * (filtered - st[c + MaxChannels]); // second stage
                        p[idx] = st[c + MaxChannels] * g;
                        ++idx;
                    }
                }
                // Air absorption, then the dip, run per channel with the channel count as stride,
                // after gain and lowpass.
                if (airOn)
                {
                    fixed (float* tp = m_airTaps, hp = m_airHistory)
                        for (int ch = 0; ch < channels; ch++) Air(p + ch, channels, frames, tp, hp + ch * 15, m_airGroups);
                }
                if (dipOn)
                {
                    fixed (float* cp = m_dip, sp = m_dipState)
                        for (int ch = 0; ch < channels; ch++) Dip(p + ch, channels, frames, cp, sp + 2 * ch);
                }
            }
        }

        // Glides gain and cutoff toward their targets and returns this buffer's
        // gain ramp and the lowpass coefficient; above 20 kHz the lowpass is open.
        private void SmoothOcclusion(int frames, float tg, float tc,
            out float g0, out float g1, out float a)
        {
            // Gain glides linearly and snaps to the target once within 1e-4; cutoff glides in log
            // frequency. At 48 kHz a 1 kHz cutoff gives a = 1 - exp(-2 pi * 1000 * 1.5538 /
            // 48000), about 0.184.
            float f = Glide(frames);
            g0 = m_gain;
            g1 = Mathf.Abs(tg - m_gain) < 0.0001f ? tg : m_gain + (tg - m_gain) * f;
            m_cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(m_cutoff), Mathf.Log(tc), f));
            m_gain = g1;
            a = m_cutoff >= 20000f
                ? 1f : 1f - Mathf.Exp(-6.2831855f * m_cutoff * Stage / s_rate);
        }

        private static float Glide(int frames)
        {
            // Depends on the frame count, so the 0.15 s time constant holds for any block size:
            // 1024 frames at 48 kHz move about 13 percent of the remaining distance.
            return 1f - Mathf.Exp(-frames / (0.15f * s_rate));
        }

    }
}
