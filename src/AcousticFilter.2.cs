/*
 * Processes each audio source's samples on Unity's audio thread. OnAudioFilterRead either clears a
 * silent buffer or runs Process, which picks a plain gain-and-lowpass path, a light level-panned
 * path (Pan2) or the full head model (Spatialize), and then Echo adds a delayed, high-cut downmix.
 * Main-thread code writes targets and directions into volatile fields, and the callback glides its
 * current gain and cutoff toward them buffer by buffer. Switches between light and full mode are
 * crossfaded within one buffer, using scratch arrays allocated on the main thread. Echo rings come
 * from a pool, are retired when released, and go back to the pool only once their owner has no
 * reader left; static counters collect callback timing that is read and reset on demand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
namespace ElmeLix
{
    /// <summary>
    /// Filter that runs on the audio thread: Unity calls <see cref="OnAudioFilterRead"/> for
    /// every buffer on a low-level thread, between the game's mixing and the hardware.
    /// Anything used here becomes shared between threads: the buffers are allocated once,
    /// the current level is carried across buffers, and the gain/cutoff targets are written
    /// from the main thread and only read here.
    /// </summary>
    public sealed class AcousticFilter : MonoBehaviour
    {
        /// <summary>
        /// Set by SetGlobal together with the global gain and cutoff; while true, NeedsWork reports
        /// every filter as needing work.
        /// </summary>
        internal static volatile bool GlobalActive;

        /// <summary>
        /// Every filter joins this list in Awake and leaves it in OnDestroy. Each filter's
        /// m_liveIndex records its slot, so removal can swap in the last entry instead of
        /// searching. 256 is only the starting capacity.
        /// </summary>
        internal static readonly List<AcousticFilter> Live = new List<AcousticFilter>(256);

        /// <summary>
        /// Output sample rate used by every coefficient, delay and glide; it is 48000 until Awake
        /// or RefreshOutputFormat reads Unity's setting.
        /// </summary>
        private static volatile int s_rate = 48000;

        /// <summary>
        /// Stopwatch ticks summed over all callbacks, and over the part after the main path (echo
        /// plus output metering); TakeTicks reads and zeroes them.
        /// </summary>
        private static long s_ticks, s_ticksEcho;
        /// <summary>
        /// Callback count, and the count of non-silent callbacks that took a headphone path with at
        /// least two channels.
        /// </summary>
        private static int s_calls, s_hrtfCalls;

        /// <summary>
        /// Last channel count and buffer length seen by Process, shown by Format; 0 channels means
        /// Process has not run yet.
        /// </summary>
        private static volatile int s_channels;
        private static volatile int s_length;

        /// <summary>
        /// Global values from SetGlobal: the gain multiplies every filter's target gain, and the
        /// cutoff caps every filter's cutoff in Process.
        /// </summary>
        private static volatile float s_globalGain = 1f;
        private static volatile float s_globalCutoff = 22000f;

        /// <summary>Strength of the listener positioning, from 0 (off) to 1.</summary>
        internal static volatile float Strength = 1f;

        // Echo: a delayed, high-cut copy of the sound mixed back in on the side the echo
        // comes from.
        private const int EchoRing = 16384;

        /// <summary>
        /// Number of audio callbacks currently inside Echo for this filter; EnsureEcho and
        /// DropEchoes wait for it to be 0 before touching the ring.
        /// </summary>
        private int m_echoReaders;
        /// <summary>
        /// Echo send shared by all filters and scaled per filter by EchoShare; NeedsWork also uses
        /// it to decide whether filters within 50 m need processing.
        /// </summary>
        private static volatile float s_echoGain;
        /// <summary>
        /// Echo delay in seconds. At 48000 Hz the default 0.1 s is 4800 samples; Echo clamps the
        /// sample count to the ring length minus 2.
        /// </summary>
        internal volatile float EchoDelay = 0.1f;
        /// <summary>
        /// Echo ring of EchoRing samples, or null. Its length is a power of two, so indices wrap
        /// with a mask.
        /// </summary>
        private float[] m_echo;
        /// <summary>
        /// Recycled echo rings; DropEchoes keeps at most 128 of them here.
        /// </summary>
        private static readonly Stack<float[]> EchoPool = new Stack<float[]>();
        /// <summary>
        /// Echo rings taken from their filter that a running callback may still be reading.
        /// </summary>
        private static readonly List<RetiredEcho> RetiredEchoes = new List<RetiredEcho>();
        /// <summary>
        /// Write index into m_echo. m_echoLevel is the send level reached at the end of the last
        /// buffer, m_echoLp is the echo's lowpass state, and m_echoAt is its current delay in
        /// samples, with 0 meaning not set yet.
        /// </summary>
        private int m_echoPos;
        private volatile float m_echoLevel;
        private float m_echoLp, m_echoAt;

        internal volatile float Doppler = 1f;
        private static volatile float s_echoL = 0.707f;
        private static volatile float s_echoR = 0.707f;
        private static volatile float s_echoCut = 4000f;

        internal float RadialSpeed;

        internal float LastBlockDist;

        /// <summary>
        /// The game's roll-off settings, saved by Physical(true) and put back by Physical(false).
        /// m_physical says which set is in place, and FadeAt uses m_origMax.
        /// </summary>
        private UnityEngine.AudioRolloffMode m_origMode;
        private float m_origMin;
        private float m_origMax;
        private float m_origDoppler;
        private bool m_physical;
        internal float AreaRadius;

        /// <summary>
        /// Running sums of squared samples before and after processing; they grow only while Meter
        /// is set.
        /// </summary>
        internal double MeterIn, MeterOut;
        internal static volatile bool Meter;

        /// <summary>
        /// Scratch copies of m_ring and m_state used by SnapshotDsp and RestoreDsp during a
        /// crossfade; allocated in PrepareCrossfade.
        /// </summary>
        private float[] m_crossRing;
        private float[] m_crossState;

        /// <summary>
        /// Only a positive rate that differs from the current one is taken, so a 0 reported before
        /// audio starts keeps the previous rate.
        /// </summary>
        internal static void RefreshOutputFormat()
        {
            int current = AudioSettings.outputSampleRate;
            if (current > 0 && current != s_rate) s_rate = current;
        }

        internal static void SetGlobal(float gain, float cutoff, bool active)
        {
            s_globalGain = gain;
            s_globalCutoff = cutoff;
            GlobalActive = active;
        }

        /// <summary>
        /// Each counter is swapped for 0 as it is read, so each call reports only what happened
        /// since the previous call. Ticks become milliseconds through 1000 / Stopwatch.Frequency.
        /// </summary>
        internal static string DiagnosticsSummary()
        {
            long full = Interlocked.Exchange(ref s_ticksFull, 0), light = Interlocked.Exchange(ref s_ticksLight, 0), plain = Interlocked.Exchange(ref s_ticksPlain, 0);
            int cf = Interlocked.Exchange(ref s_callsFull, 0), cl = Interlocked.Exchange(ref s_callsLight, 0), cp = Interlocked.Exchange(ref s_callsPlain, 0), silent = Interlocked.Exchange(ref s_callsSilent, 0);
            int crossfades = Interlocked.Exchange(ref s_qualityTransitions, 0), unprepared = Interlocked.Exchange(ref s_crossfadeUnprepared, 0);
            long peak = Interlocked.Exchange(ref s_peakCallbackTicks, 0);
            double ms = 1000.0 / Stopwatch.Frequency;
            return "DSP full " + cf + "/" + (full * ms).ToString("F1") + "ms, light " + cl + "/" + (light * ms).ToString("F1") + "ms, plain " + cp + "/" + (plain * ms).ToString("F1") + "ms, silent bypasses " + silent + ", quality crossfades " + crossfades + ", unprepared-buffer switches " + unprepared + ", worst single callback " + (peak * ms).ToString("F3") + "ms";
        }

        /// <summary>
        /// Same read-and-reset pattern for the totals that are always kept. It returns all callback
        /// ticks and passes out the echo-part ticks, the callback count and the headphone-path
        /// count.
        /// </summary>
        internal static long TakeTicks(out int calls, out long echoTicks, out int hrtfCalls)
        {
            calls = Interlocked.Exchange(ref s_calls, 0);
            hrtfCalls = Interlocked.Exchange(ref s_hrtfCalls, 0);
            echoTicks = Interlocked.Exchange(ref s_ticksEcho, 0);
            return Interlocked.Exchange(ref s_ticks, 0);
        }

        /// <summary>
        /// Turning it on allocates the crossfade buffers here, outside the audio callback. Every
        /// change also calls Directions.Want and updates the source's spread through Pan.
        /// </summary>
        internal bool Hrtf
        {
            get { return m_hrtf; }
            set
            {
                if (m_hrtf == value) return;
                if (value) PrepareCrossfade();
                m_hrtf = value;
                Directions.Want(this);
                Pan();
            }
        }

        /// <summary>
        /// Only a real change calls Directions.Want; Tracked reads this flag together with m_hrtf
        /// and m_alive.
        /// </summary>
        internal bool Placed
        {
            get { return m_placed; }
            set { if (m_placed != value) { m_placed = value; Directions.Want(this); } }
        }

        /// <summary>
        /// True when the callback would change the sound. That covers headphone mode, any current
        /// or target gain or cutoff away from open, a distance gain away from 1, an echo still
        /// ringing, the global filter being active, or a nonzero echo send within the 50 m range
        /// that EnsureEcho uses. The 0.999/1.001 and 20000 Hz limits match the pass-through test in
        /// Process.
        /// </summary>
        internal bool NeedsWork
        {
            get
            {
                return m_hrtf || m_gain < 0.999f || m_cutoff < 20000f || m_echoLevel > 0.0001f
                    || m_targetGain < 0.999f || m_targetCutoff < 20000f
                    || AirCutoff < 20000f || FacingCutoff < 20000f || DistanceGain < 0.999f || DistanceGain > 1.001f
                    || GlobalActive || s_echoGain > 0.0001f && LastDist <= 50f;
            }
        }

        internal bool AlwaysOn
        {
            get { return Voice || Kind == Kinds.Ocean || Kind == Kinds.Ambient || Kind == Kinds.Menu; }
        }

        /// <summary>About how loud this sound will be heard at the listener right now.</summary>
        internal float Audibility
        {
            // Distance counts as a plain 1/d fall-off in units of the source's minDistance (at
            // least 0.5) and never amplifies inside that range. Example: minDistance 2, LastDist
            // 10, volume 1 and all gains 1 give d = 5 and 0.2. A null Source gives 0.
            get
            {
                if (Source == null) return 0f;
                float range = Mathf.Max(0.5f, Source.minDistance);
                float d = Mathf.Max(1f, LastDist / range);
                return Mathf.Max(0f, Source.volume) * Mathf.Clamp01(m_targetGain) * Mathf.Clamp01(DistanceGain) * Mathf.Clamp01(s_globalGain) / d;
            }
        }

        // -----------------------------------------------------------------
        // Air absorption and fading
        // -----------------------------------------------------------------

        /// <summary>
        /// Cutoff of the air between source and listener: open up to 5 m, then falling
        /// exponentially, never below 2.5 kHz.
        /// </summary>
        internal static float AirAt(float dist)
        {
            // Example: at 65 m the cutoff is 22000 · e^-1, about 8093 Hz. From about 136 m on it
            // stays at the 2500 Hz floor.
            return Mathf.Max(2500f, 22000f * Mathf.Exp(-Mathf.Max(0f, dist - 5f) / 60f));
        }

        /// <summary>
        /// Fade for a sound whose range was extended: full up to 1.5 times the game's range,
        /// then easing out to nothing at three times it. 1 while the game's roll-off is in place.
        /// </summary>
        internal float FadeAt(float dist)
        {
            // Smoothstep over t. Example with a game range of 20 m: full up to 30 m, at 45 m t is
            // 0.5 and the fade is 0.5, and from 60 m on it is 0.
            if (!m_physical || m_origMax <= 0f) return 1f;
            float t = Mathf.Clamp01((dist - 1.5f * m_origMax) / (1.5f * m_origMax));
            return 1f - t * t * (3f - 2f * t);
        }

        // -----------------------------------------------------------------
        // Spread
        // -----------------------------------------------------------------

        /// <summary>Remembers the source's own spread the first time and applies the wanted one.</summary>
        internal void TakePanning(float ownSpread)
        {
            if (Source == null) return;
            // A BaseSpread below 0 marks that the source's own spread is not yet recorded, so only
            // the first call records it. Width maps a spread of 150..180 degrees to 0..1: 165
            // gives 0.5, and 150 or less gives 0.
            if (BaseSpread < 0f) { BaseSpread = ownSpread; BaseWidth = Mathf.Clamp01((ownSpread - 150f) / 30f); Width = BaseWidth; }
            Pan();
        }

        /// <summary>Full spread while the headphone processing places the sound, the source's own otherwise.</summary>
        private void Pan()
        {
            if (Source == null || BaseSpread < 0f) return;
            // 180 degrees is used only while headphone mode is on and the component is both
            // enabled and active; otherwise the recorded spread is used. The comparison skips the
            // write when nothing changed.
            float wanted = m_hrtf && enabled && m_active ? 180f : BaseSpread;
            if (Source.spread != wanted) Source.spread = wanted;
        }

        internal bool Tracked
        {
            get { return m_alive && (m_hrtf || m_placed); }
        }

        /// <summary>
        /// Headphone-mode flag read by the audio thread; it is changed through Hrtf.
        /// </summary>
        private volatile bool m_hrtf;
        /// <summary>
        /// Direction to the source in listener space, written by SetDirection and read each buffer
        /// by Spatialize (x, y, z) and Pan2 (x only). The default z of 1 points straight ahead.
        /// </summary>
        private volatile float m_dx, m_dy, m_dz = 1f;
        private bool m_placed;

        internal AudioSource Source;

        internal float OtherBase;
        internal float OtherWritten;
        internal bool OtherPitchKnown;

        internal bool Voice;

        internal bool WorldRandomAmbient;
        internal bool WorldLavaAmbient;

        internal bool NativeReverbLoop;

        internal bool Routed;
        internal UnityEngine.Vector3 RoutePoint;

        internal bool ConvertedPlayer;
        internal bool ConvertedAmbient;
        internal bool OldPlayerBypass;
        internal float OldPlayerBlend;
        internal float OldPlayerMin;
        internal float OldPlayerMax;
        internal float OldAmbientBlend;
        internal bool SavedAmbientPan;
        internal float OriginalAmbientPan;

        internal Kinds Kind;
        internal float StartedAt;
        internal float LastOcc;

        internal UnityEngine.Collider LastBlocker;

        internal Transform Player;
        internal Transform Facing;
        internal bool Cue;
        /// <summary>
        /// Length of the interaural delay line. Spatialize wraps with &amp; 255, so it must stay
        /// 256; at 48000 Hz it covers about 5.3 ms. HeadRadius is in metres and Sound in m/s.
        /// </summary>
        private const int Ring = 256;
        private const float HeadRadius = 0.0875f;
        private const float Sound = 343f;
        private int m_pos;
        /// <summary>
        /// False whenever the head model's delay line and filter states must be refilled before
        /// Spatialize uses them again.
        /// </summary>
        private volatile bool m_primed;
        /// <summary>
        /// Running state of Spatialize: the lowpassed downmix and side signal, the per-ear delays
        /// and gains of the last buffer, the head-shadow and rear filters, and the input and output
        /// history of the two notch biquads.
        /// </summary>
        private float m_mono, m_side;
        private float m_delayL, m_delayR;
        private float m_headL, m_headR, m_backL, m_backR;
        private float m_x1L, m_x2L, m_y1L, m_y2L;
        private float m_x1R, m_x2R, m_y1R, m_y2R;
        /// <summary>
        /// Targets written by Set from the main thread. The callback glides m_gain and m_cutoff
        /// toward them unless m_snap asks for a jump.
        /// </summary>
        private volatile float m_targetGain = 1f;
        private volatile float m_targetCutoff = 22000f;
        /// <summary>
        /// Starts true, so the first processed buffer takes the targets at once.
        /// </summary>
        private volatile bool m_snap = true;
        internal float BaseSpread = -1f;

        internal float PrevDist = -1f;
        internal float LastDist = 1e6f;
        internal bool Queued;
        private bool m_alive;
        /// <summary>
        /// Per-filter share of the echo send; Echo multiplies it by s_echoGain.
        /// </summary>
        internal volatile float EchoShare;
        internal bool InBudget;

        /// <summary>
        /// Ranges 0..1. Spatialize and Pan2 scale their cues by (1 - Width) · Strength, so a Width
        /// of 1 removes all positioning cues.
        /// </summary>
        internal volatile float Width;
        internal float BaseWidth;

        internal Transform ShapeRoot;
        internal Vector3 ShapeCenter, ShapeHalf;
        internal bool AreaKnown;

        /// <summary>
        /// When set, Spatialize keeps the side signal of the first two channels on top of the
        /// positioned downmix.
        /// </summary>
        internal volatile bool Stereo = true;
        /// <summary>
        /// Extra cutoffs and a gain set from outside. Process takes the lowest of all cutoffs and
        /// multiplies the gain in.
        /// </summary>
        internal volatile float FacingCutoff = 22000f;
        internal volatile float DistanceGain = 1f;
        internal volatile float AirCutoff = 22000f;

        /// <summary>
        /// Holds a copy of the input for the outgoing path during a crossfade. m_crossNeeded
        /// records a larger buffer length seen while unprepared, for PrepareCrossfade to use.
        /// </summary>
        private volatile float[] m_cross;
        private volatile int m_crossNeeded;
        /// <summary>
        /// Mode used by the last headphone buffer. m_wasFullKnown stays false until one has run and
        /// is cleared by silence, so such a first buffer does not crossfade.
        /// </summary>
        private bool m_wasFull;
        private bool m_wasFullKnown;

        /// <summary>
        /// Current gain and cutoff, reached by gliding toward the targets; they carry over between
        /// buffers.
        /// </summary>
        private volatile float m_gain = 1f;
        private volatile float m_cutoff = 22000f;
        /// <summary>
        /// One-pole lowpass state per channel. Its length also caps the channels Process accepts at
        /// 8, and Pan2 uses the first two entries.
        /// </summary>
        private readonly float[] m_state = new float[8];
        private readonly float[] m_ring = new float[Ring];
        /// <summary>
        /// Per-ear levels of the last buffer, so the next buffer ramps from them.
        /// </summary>
        private float m_gainL = 1f, m_gainR = 1f;

        internal int Slot = -1;
        /// <summary>
        /// Position of this filter in Live, or -1 when it is not listed.
        /// </summary>
        private int m_liveIndex = -1;
        private volatile bool m_active = true;
        /// <summary>
        /// Chooses the full head model over the light pan for headphone buffers; Echo sends only
        /// while it is set.
        /// </summary>
        internal volatile bool Full = true;

        // Cost accounting is split by how much work the callback did. A counted callback is
        // exactly one of full, light or plain; "silent" means the callback produced silence
        // without running any DSP work.
        private static long s_ticksFull, s_ticksLight, s_ticksPlain;
        private static int s_callsFull, s_callsLight, s_callsPlain, s_callsSilent;
        internal static volatile bool Diagnostics;
        /// <summary>
        /// Counts of crossfaded mode switches, and of switches made without a crossfade because the
        /// scratch buffers were not ready.
        /// </summary>
        private static int s_qualityTransitions, s_crossfadeUnprepared;

        // The biggest single callback the buffers saw this report: an average hides the one
        // callback that missed the audio deadline.
        private static long s_peakCallbackTicks;

        /// <summary>
        /// Kind is set to Other only when no ZSFX component is attached. The index recorded here
        /// lets OnDestroy remove the entry in constant time.
        /// </summary>
        void Awake()
        {
            s_rate = AudioSettings.outputSampleRate;
            Source = GetComponent<AudioSource>();
            if (GetComponent<ZSFX>() == null) Kind = Kinds.Other;
            m_alive = true;
            m_liveIndex = Live.Count;
            Live.Add(this);
            Directions.Want(this);
        }

        void OnDestroy()
        {
            m_alive = false;
            // Swap-remove: the last entry moves into this slot and takes over the index. If this
            // is the last entry, it is written over itself and then removed. If the recorded index
            // no longer points at this filter, a linear Remove is used instead.
            if (m_liveIndex >= 0 && m_liveIndex < Live.Count && ReferenceEquals(Live[m_liveIndex], this))
            {
                int last = Live.Count - 1;
                var swapped = Live[last];
                Live[m_liveIndex] = swapped;
                swapped.m_liveIndex = m_liveIndex;
                Live.RemoveAt(last);
            }
            else
            {
                Live.Remove(this);
            }
            m_liveIndex = -1;
            // Directions.Want is called again once m_alive is false. The echo ring is retired
            // rather than pooled at once, because a callback may still be reading it.
            Directions.Want(this);
            ReleaseEcho();
        }

        /// <summary>Set to false for sounds further away than the mod cares for.</summary>
        internal bool Active
        {
            get { return m_active; }
            set
            {
                if (m_active == value) return;
                m_active = value;
                // A filter that becomes active again re-primes its head model, so stale delay and
                // filter state from before is not heard.
                if (value) m_primed = false;
                Pan();
            }
        }

        void OnEnable()
        {
            // Forces re-priming after the component was off, and updates the spread because Pan
            // depends on enabled.
            m_primed = false;
            Pan();
        }
        void OnDisable()
        {
            // The spread is recomputed and the echo ring retired when the component stops.
            Pan();
            ReleaseEcho();
        }

        // Echo: where the echo meets the listener's ears, and how much it is high-cut.

        internal static void SetEcho(float gain, Vector3 local)
        {
            s_echoGain = gain;
            // Equal-power pan of the echo from its left-right position: r = 0 gives 0.707 on both
            // sides, r = 1 gives 0 left and 1 right, and L² + R² stays 1. A z of -1 gives a 2200
            // Hz cut, and any z of 0 or more gives 4000 Hz.
            float r = Mathf.Clamp(local.x, -1f, 1f);
            s_echoL = Mathf.Sqrt((1 - r) * 0.5f);
            s_echoR = Mathf.Sqrt((1 + r) * 0.5f);
            // From behind the echo is duller.
            s_echoCut = Mathf.Lerp(4000f, 2200f, Mathf.Clamp01(-local.z));
        }

        internal void EnsureEcho()
        {
            // A ring is taken only for a non-looping, non-cue sound that is enabled, active,
            // within 50 m and without a ring, and never while a callback is inside Echo. A pooled
            // ring holds old samples, so it is cleared, and all echo state is reset before
            // Volatile.Write hands it to the audio thread.
            if (Volatile.Read(ref m_echo) != null || Cue || !enabled || !m_active || LastDist > 50f
                || (Source != null && Source.loop) || Volatile.Read(ref m_echoReaders) != 0) return;
            var buffer = EchoPool.Count > 0 ? EchoPool.Pop() : new float[EchoRing];
            Array.Clear(buffer, 0, buffer.Length);
            m_echoPos = 0; m_echoLevel = 0f; m_echoLp = 0f; m_echoAt = 0f;
            Volatile.Write(ref m_echo, buffer);
        }

        private void ReleaseEcho()
        {
            // The audio callback may still be reading the buffer, so it is only retired here
            // and returned to the pool once no reader is left.
            var dying = Interlocked.Exchange(ref m_echo, null);
            // Exchange gives the ring to exactly one caller, so a ring is never retired twice.
            if (dying != null) RetiredEchoes.Add(new RetiredEcho { Owner = this, Samples = dying });
        }

        /// <summary>
        /// Called from the main thread: releases echoes that have died away and returns
        /// retired buffers to the pool once the audio thread no longer reads them.
        /// </summary>
        internal static void DropEchoes()
        {
            // A ring is released once its echo level is below 0.0001 and either the global send is
            // off or the filter is inactive.
            foreach (var f in Live)
                if (f != null && f.m_echo != null && f.m_echoLevel < 0.0001f && (s_echoGain < 0.0001f || !f.m_active)) f.ReleaseEcho();
            // Walks backward so RemoveAt does not skip entries. A ring goes back only when its
            // owner has no reader. The pool keeps at most 128 rings, about 8 MB at 64 KB each; a
            // further ring is simply dropped from the list.
            for (int i = RetiredEchoes.Count - 1; i >= 0; i--)
            {
                var item = RetiredEchoes[i];
                if (Volatile.Read(ref item.Owner.m_echoReaders) == 0)
                {
                    if (EchoPool.Count < 128) EchoPool.Push(item.Samples);
                    RetiredEchoes.RemoveAt(i);
                }
            }
        }

        internal void Set(float gain, float cutoff, bool snap)
        {
            // The next callback picks up the targets. snap can only set m_snap, and the callback
            // clears it after jumping.
            m_targetGain = gain; m_targetCutoff = cutoff;
            if (snap) m_snap = true;
        }

        internal void SetDirection(Vector3 d)
        {
            m_dx = d.x; m_dy = d.y; m_dz = d.z;
        }

        internal static void ReleaseHrtf()
        {
            // The spread is restored before BaseSpread is cleared, and clearing it lets the next
            // TakePanning record the source's spread again.
            foreach (var f in Live)
            {
                if (f == null) continue;
                f.Hrtf = false;
                if (f.BaseSpread >= 0f && f.Source != null) f.Source.spread = f.BaseSpread;
                f.BaseSpread = -1f;
            }
        }

        internal string CurrentProcessing()
        {
            return "processed=" + m_active + ", actual gain=" + m_gain.ToString("F2") + ", actual cutoff=" + m_cutoff.ToString("F0") + " Hz";
        }

        internal static void ReleaseAll()
        {
            // Sets every filter's target gain to 1, its target and air cutoff to 22000 Hz and its
            // distance gain to 1, restores the game's roll-off and disables it; Budget is cleared
            // last.
            ReleaseHrtf();
            foreach (var f in Live)
            {
                if (f == null) continue;
                f.Set(1f, 22000f, false);
                f.DistanceGain = 1f;
                f.AirCutoff = 22000f;
                f.Placed = false;
                f.Physical(false);
                if (f.enabled) f.enabled = false;
            }
            Budget.Clear();
        }

        internal string Explain()
        {
            return "gain " + m_targetGain.ToString("F2") + ", cut " + m_targetCutoff.ToString("F0") + ", air " + AirCutoff.ToString("F0")
                + ", facing " + FacingCutoff.ToString("F0") + ", distance " + DistanceGain.ToString("F2")
                + (m_physical ? " (game's range " + m_origMax.ToString("F0") + " m)" : "")
                + ", width " + Width.ToString("F2")
                + (Source != null ? ", " + Source.rolloffMode + " " + Source.minDistance.ToString("F0") + "-" + Source.maxDistance.ToString("F0") + " m" : "");
        }

        // -----------------------------------------------------------------
        // Replacing the game's roll-off and giving it back
        // -----------------------------------------------------------------

        internal void Physical(bool on)
        {
            // A repeated call with the same value does nothing, so the saved originals are never
            // overwritten by values already changed.
            if (Source == null || on == m_physical) return;
            if (on)
            {
                m_origMode = Source.rolloffMode;
                m_origMin = Source.minDistance;
                m_origMax = Source.maxDistance;
                m_origDoppler = Source.dopplerLevel;
                // The mod's own measured motion replaces the built-in Doppler.
                Source.dopplerLevel = 0f;
                Source.rolloffMode = AudioRolloffMode.Logarithmic;
                Source.minDistance = Mathf.Max(0.5f, m_origMin);
                // Example: a game minDistance of 2 m gives a logarithmic roll-off from 2 m out to
                // 400 m; minimum distances below 0.5 m are raised to 0.5 m.
                Source.maxDistance = Mathf.Max(0.5f, m_origMin) * 200f;
            }
            else
            {
                Source.rolloffMode = m_origMode;
                Source.minDistance = m_origMin;
                Source.maxDistance = m_origMax;
                Source.dopplerLevel = m_origDoppler;
                Doppler = 1f;
                // A pitch recorded in OtherBase is written back once and then forgotten.
                if (OtherPitchKnown) { Source.pitch = OtherBase; OtherPitchKnown = false; }
            }
            m_physical = on;
        }

        // -----------------------------------------------------------------
        // Status readout for the debug display
        // -----------------------------------------------------------------

        internal static string Format()
        {
            return (s_channels > 0 ? "filter sees " + s_channels + " channel(s), " + s_length + " samples per buffer at " + s_rate + " Hz" : "filter not run yet")
                + ", " + Live.Count + " sounds known";
        }

        /// <summary>Sum of squared samples.</summary>
        private static double Energy(float[] d)
        {
            double s = 0;
            // Squares are summed in double so long buffers keep their precision.
            for (int i = 0; i < d.Length; i++) s += d[i] * d[i];
            return s;
        }

        // -----------------------------------------------------------------
        // The audio-thread entry point
        // -----------------------------------------------------------------

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Timing starts before input metering, so the measured cost includes it.
            long t0 = Stopwatch.GetTimestamp();
            bool meter = Meter;
            bool diag = Diagnostics;
            if (meter) MeterIn += Energy(data);

            // The gain heard this buffer. When it and the current gain are both below 0.0001 and
            // no echo is ringing or being sent, the buffer becomes silence without running any
            // filter.
            float tg = m_targetGain * s_globalGain * DistanceGain;
            bool echoOn = m_echo != null && (m_echoLevel >= 0.00001f || s_echoGain * EchoShare >= 0.00001f);
            bool silent = m_gain < 0.0001f && tg < 0.0001f && !echoOn;

            long te;
            if (silent)
            {
                // Silence resets the filters and forgets the mode, so when sound returns the head
                // model re-primes and no crossfade runs. m_gain takes the target so no ramp starts
                // from an old level.
                Array.Clear(data, 0, data.Length);
                m_gain = tg;
                Array.Clear(m_state, 0, m_state.Length);
                m_primed = false;
                m_wasFullKnown = false;
                te = Stopwatch.GetTimestamp();
            }
            else
            {
                Process(data, channels);
                // te splits the time: the main path comes before it, echo and output metering
                // after it.
                te = Stopwatch.GetTimestamp();
                Echo(data, channels);
            }
            if (meter) MeterOut += Energy(data);

            long t1 = Stopwatch.GetTimestamp();
            if (diag)
            {
                // Lock-free maximum: the compare-exchange is retried until this callback's time is
                // stored or a larger value is already there.
                long c = t1 - t0;
                long peak = Interlocked.Read(ref s_peakCallbackTicks);
                while (c > peak)
                {
                    long was = Interlocked.CompareExchange(ref s_peakCallbackTicks, c, peak);
                    if (was == peak) break;
                    peak = was;
                }
            }
            Interlocked.Add(ref s_ticks, t1 - t0);
            Interlocked.Add(ref s_ticksEcho, t1 - te);
            Interlocked.Increment(ref s_calls);
            // Headphone work only happens with two or more channels, matching the test in Process.
            bool usedH = m_hrtf && channels >= 2;
            if (usedH && !silent) Interlocked.Increment(ref s_hrtfCalls);
            if (diag)
            {
                // Each counted callback lands in exactly one bucket, and only the main-path time
                // before te is charged to it.
                if (silent) Interlocked.Increment(ref s_callsSilent);
                else if (usedH && Full) { Interlocked.Add(ref s_ticksFull, te - t0); Interlocked.Increment(ref s_callsFull); }
                else if (usedH) { Interlocked.Add(ref s_ticksLight, te - t0); Interlocked.Increment(ref s_callsLight); }
                else { Interlocked.Add(ref s_ticksPlain, te - t0); Interlocked.Increment(ref s_callsPlain); }
            }
        }

        private void Echo(float[] data, int ch)
        {
            // The reader count is raised before the ring is read again, so once DropEchoes sees
            // zero readers no callback holds the ring. A ring retired between the two reads shows
            // up here as null.
            if (Volatile.Read(ref m_echo) == null) return;
            Interlocked.Increment(ref m_echoReaders);
            try
            {
                var echo = Volatile.Read(ref m_echo);
                // Only full mode sends into the echo. In light mode the send is 0, so the echo
                // fades out over one buffer and stops once its level is below 0.0001.
                float send = Full ? s_echoGain * EchoShare : 0f;
                if (echo == null || ch < 1) return;
                float level = m_echoLevel;
                if (send < 0.0001f && level < 0.0001f) return;

                int frames = data.Length / ch;
                if (frames == 0) return;
                int mask = echo.Length - 1;
                // Delay in samples. Example: 0.1 s at 48000 Hz is 4800; the clamp keeps it between
                // 1 and 16382, so reads stay inside the ring.
                float target = Mathf.Clamp(EchoDelay * s_rate, 1f, echo.Length - 2f);
                // m_echoAt is 0 after EnsureEcho, so a new ring starts at the target delay without
                // a glide.
                float from = m_echoAt > 0f ? m_echoAt : target;
                // The delay glides toward its target, capped per buffer so a jump is not
                // heard as shifted notes.
                float to = Mathf.MoveTowards(from, target, frames * 0.02f);
                // Example: with 1024 frames the delay moves at most 20.48 samples per buffer.
                m_echoAt = to;
                // The level ramps across this buffer from where it was to the send.
                m_echoLevel = send;
                float gL = s_echoL, gR = s_echoR;
                // One-pole coefficient for the echo's high cut; 4000 Hz at 48000 Hz gives about
                // 0.41.
                float damp = 1f - Mathf.Exp(-2 * Mathf.PI * s_echoCut / s_rate);
                int w = m_echoPos;
                float lp = m_echoLp;
                float inv = 1f / frames;
                float dA = to - from, dL = send - level;
                for (int f = 0, i = 0; f < frames; f++, i += ch)
                {
                    float u = f * inv;
                    // Write, then read a little behind: the delayed sample goes through
                    // the high cut.
                    echo[w] = ch >= 2 ? (data[i] + data[i + 1]) * 0.5f : data[i];
                    // The read position is w minus the delay interpolated across the buffer,
                    // truncated to whole samples. & binds after the subtraction, so a negative
                    // index wraps. Example: w = 10 and a delay of 4800 give 10 - 4800 & 16383 =
                    // 11594.
                    float x = echo[w - (int)(from + dA * u) & mask];
                    w = w + 1 & mask;
                    lp += damp * (x - lp);
                    // The level ramps linearly from the last buffer's level toward the send.
                    float v = lp * (level + dL * u);
                    if (ch >= 2) { data[i] += v * gL; data[i + 1] += v * gR; }
                    else data[i] += v;
                }
                m_echoPos = w; m_echoLp = lp;
            }
            finally
            {
                Interlocked.Decrement(ref m_echoReaders);
            }
        }

        /// <summary>
        /// Records the format for Format, then builds one gain (target, global and distance) and
        /// one cutoff (the lowest of the target, global, air and facing cutoffs).
        /// </summary>
        private void Process(float[] data, int channels)
        {
            s_channels = channels;
            s_length = data.Length;
            float tg = m_targetGain * s_globalGain * DistanceGain;
            float tc = m_targetCutoff;
            // Distance and air act like extra lowpasses, so the chain is one cutoff.
            if (s_globalCutoff < tc) tc = s_globalCutoff;
            if (AirCutoff < tc) tc = AirCutoff;
            if (FacingCutoff < tc) tc = FacingCutoff;

            if (m_snap)
            {
                // A snap jumps to the targets and clears every channel state and the head-model
                // priming, so no glide or old filter tail is heard.
                m_snap = false;
                m_gain = tg; m_cutoff = tc;
                for (int j = 0; j < m_state.Length; j++) m_state[j] = 0f;
                m_primed = false;
            }
            // A buffer with no channels, or with more channels than m_state can hold, is left as
            // it arrived.
            if (channels <= 0 || channels > m_state.Length) return;

            if (m_hrtf && channels >= 2)
            {
                bool full = Full;
                // The buffer in which the mode changes is crossfaded from the old path to
                // the new one.
                if (full != m_wasFull && m_wasFullKnown) Crossfade(data, channels, tg, tc, full);
                else if (full) Spatialize(data, channels, tg, tc);
                else Pan2(data, channels, tg, tc);
                // The mode is remembered after every headphone buffer, so a crossfade runs only on
                // the first buffer after a switch.
                m_wasFull = full; m_wasFullKnown = true;
                return;
            }
            // The full spatialization has to be re-primed before it is used again.
            m_primed = false;
            int last;

            // At unity gain and an open cutoff, both current and target, the buffer passes
            // untouched; a gain above unity still needs the work.
            if (m_gain >= 0.999f && m_gain <= 1.001f && tg >= 0.999f && tg <= 1.001f && m_cutoff >= 20000f && tc >= 20000f)
            {
                // Even on pass-through, each channel's last sample is stored as its lowpass state,
                // so a later filtered buffer continues from the current sound instead of an old
                // value.
                for (last = 0; last < channels && data.Length >= channels; last++) m_state[last] = data[data.Length - channels + last];
                return;
            }

            int frames = data.Length / channels;
            // k is the share of the remaining way covered this buffer, and the cutoff glides on a
            // log scale so equal ratios take equal time. Example: k = 0.1326 from 22000 toward
            // 2200 Hz gives 22000 · 10^-0.1326, about 16200 Hz.
            float k = Glide(frames);
            float g0 = m_gain;
            // A gain within 0.0001 of its target snaps to it, so the glide ends instead of
            // approaching forever.
            float g = Mathf.Abs(tg - m_gain) < 0.0001f ? tg : m_gain + (tg - m_gain) * k;
            m_cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(m_cutoff), Mathf.Log(tc), k));
            m_gain = g;
            // One-pole coefficient 1 - e^(-2π·fc/fs), where 1 passes the input unchanged. Example:
            // 1000 Hz at 48000 Hz gives about 0.123.
            float a = m_cutoff >= 20000f ? 1f : 1f - Mathf.Exp(-2 * Mathf.PI * m_cutoff / s_rate);
            var s = m_state;
            float inv = 1f / frames;
            float dg = g - g0;
            int i = 0;
            for (int f = 0; f < frames; f++)
            {
                // The gain ramps linearly across the buffer from the previous value to the new
                // one, avoiding a step at the buffer edge.
                float w = g0 + dg * f * inv;
                for (int c = 0; c < channels; c++)
                {
                    // One-pole lowpass per channel.
                    float lp = s[c] += a * (data[i] - s[c]);
                    data[i++] = lp * w;
                }
            }
        }

        // -----------------------------------------------------------------
        // Headphone spatialization of the downmix: the interaural time difference of the
        // direct ray, the head's shadow as a first-order low-pass on the far ear, a dip for
        // sources behind, and a pinna dip that follows elevation.
        // -----------------------------------------------------------------
        private void Spatialize(float[] data, int ch, float tg, float tc)
        {
            // Same gain and cutoff glide as Process; the cutoff then lowpasses both the downmix
            // and the side signal.
            int frames = data.Length / ch;
            if (frames == 0) return;
            float k = Glide(frames);
            float g0 = m_gain;
            float g = Mathf.Abs(tg - m_gain) < 0.0001f ? tg : m_gain + (tg - m_gain) * k;
            m_cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(m_cutoff), Mathf.Log(tc), k));
            m_gain = g;
            float a = m_cutoff >= 20000f ? 1f : 1f - Mathf.Exp(-2 * Mathf.PI * m_cutoff / s_rate);

            float dx = Mathf.Clamp(m_dx, -1, 1);
            float dy = Mathf.Clamp(m_dy, -1, 1);
            float dz = Mathf.Clamp(m_dz, -1, 1);
            float scale = (1f - Width) * Strength;
            float s = Mathf.Abs(dx);
            float az = Mathf.Asin(s);
            // Interaural delay in samples from r/c · (θ + sin θ), with θ = asin|dx|. Example: a
            // source fully to the side at full scale and 48000 Hz gives about 31.5 samples, well
            // inside the 256-sample ring.
            float d = HeadRadius / Sound * (az + Mathf.Sin(az)) * s_rate * scale;

            // A positive dx delays the left ear and a negative one the right; the near ear is
            // never delayed.
            float outL = dx > 0f ? d : 0f;
            float outR = dx < 0f ? d : 0f;
            // The far ear's low-pass cutoff moves on a log scale from 20000 Hz straight ahead to
            // 1200 Hz fully to the side. Its coefficient is then blended with 1 (no filtering) by
            // scale.
            float shadow = Mathf.Lerp(1f, 1f - Mathf.Exp(-2 * Mathf.PI * Mathf.Exp(Mathf.Lerp(Mathf.Log(20000f), Mathf.Log(1200f), Mathf.Min(1f, s * Mathf.Max(1f, scale)))) / s_rate), Mathf.Min(1f, scale));
            float hfL = dx > 0f ? shadow : 1f;
            float hfR = dx < 0f ? shadow : 1f;
            // Level cues: at full scale and fully to the side the near ear gets 1.2 and the far
            // ear 0.5, and the far ear never drops below 0.1. Straight ahead both are 1.
            float cueNear = 1f + 0.2f * s * scale;
            float cueFar = Mathf.Max(0.1f, 1f - 0.5f * s * scale);
            float headL = dx > 0f ? cueFar : cueNear;
            float headR = dx < 0f ? cueFar : cueNear;
            // Rear shading applies when dz is negative, up to 0.65 at full scale; the loop removes
            // that share of the content above a 2500 Hz lowpass.
            float shade = Mathf.Min(0.9f, 0.65f * Mathf.Clamp01(-dz) * scale);
            bool shading = shade > 0.001f;

            bool stereo = Stereo;
            float back = 1f - Mathf.Exp(-2 * Mathf.PI * 2500f / s_rate);

            // Pinna dip: a dip that moves up with elevation, for both ears, up to 9 dB, with a
            // dead zone around the horizon.
            float notchF = Mathf.Clamp(7500f + 2500f * dy, 3000f, 0.45f * s_rate);
            // Example: dy = 0.5 at full scale puts the dip at 8750 Hz with 9 · 0.6 = 5.4 dB.
            // Within |dy| of 0.2 there is no dip, and from 0.7 on it is the full 9 dB.
            float notchA = 9f * scale * Mathf.Clamp01((Mathf.Abs(dy) - 0.2f) / 0.5f);
            // A peaking filter with A = notchG has A² at its centre, so dividing the dB depth by
            // 40 gives exactly that depth; 5.4 dB gives about 0.733.
            float notchG = Mathf.Pow(10f, -notchA / 40f);
            float w0 = 2f * Mathf.PI * notchF / s_rate;
            float nCos = Mathf.Cos(w0), nSin = Mathf.Sin(w0);

            // A Q of 8 keeps the dip narrow, since alpha = sin(w0) / Q.
            float q = 8f;
            float alpha = nSin / q;
            bool notching = notchA > 0.05f;

            // Cookbook peaking-EQ coefficients (A = notchG, a0 normalized to 1)
            float nA0 = 1f + alpha / notchG;
            float nB0 = (1f + alpha * notchG) / nA0;
            float nB1 = -2f * nCos / nA0;
            float nB2 = (1f - alpha * notchG) / nA0;
            float nA1 = -2f * nCos / nA0;
            float nA2 = (1f - alpha / notchG) / nA0;

            if (!m_primed)
            {
                m_primed = true;
                // Delays and ear gains start at this buffer's values, so the first buffer does not
                // ramp from stale ones.
                m_delayL = outL; m_delayR = outR;
                m_gainL = headL; m_gainR = headR;
                // Every delay tap and filter state starts at this buffer's first downmixed
                // sample so the first buffer does not start cold.
                float sum = 0f;
                for (int c = 0; c < ch; c++) sum += data[c];
                sum /= ch;
                float v = sum * g0;
                for (int j = 0; j < Ring; j++) m_ring[j] = v;
                m_mono = sum;
                m_side = stereo ? (data[0] - data[1]) * 0.5f : 0f;
                m_headL = m_headR = m_backL = m_backR = v;
                m_x1L = m_x2L = m_y1L = m_y2L = m_x1R = m_x2R = m_y1R = m_y2R = v;
            }
            // The previous buffer's values are kept for ramping, and this buffer's are stored for
            // the next one.
            float dL0 = m_delayL, dR0 = m_delayR;
            float gL0 = m_gainL, gR0 = m_gainR;
            m_delayL = outL; m_delayR = outR;
            m_gainL = headL; m_gainR = headR;
            var ring = m_ring;
            int pos = m_pos;
            float mono = m_mono, side = m_side;
            float hL = m_headL, hR = m_headR, bL = m_backL, bR = m_backR;
            float x1L = m_x1L, x2L = m_x2L, y1L = m_y1L, y2L = m_y2L;
            float x1R = m_x1R, x2R = m_x2R, y1R = m_y1R, y2R = m_y2R;
            float invCh = 1f / ch;
            float invFrames = 1f / frames;
            float dg = g - g0;
            float dDL = outL - dL0, dDR = outR - dR0;
            float dGL = headL - gL0, dGR = headR - gR0;
            for (int f = 0; f < frames; f++)
            {
                float u = f * invFrames;
                int i = f * ch;
                // The downmix goes through the head model.
                float sum = 0f;
                for (int c = 0; c < ch; c++) sum += data[i + c];
                sum *= invCh;
                float w = g0 + dg * u;
                float sideOut = 0f;
                if (stereo)
                {
                    // The side signal is lowpassed and scaled like the downmix but not delayed. It
                    // is then added to the left ear and subtracted from the right.
                    float raw = (data[i] - data[i + 1]) * 0.5f;
                    side += a * (raw - side);
                    sideOut = side * w;
                }
                mono += a * (sum - mono);
                // The delay line holds the gain-ramped, lowpassed downmix.
                ring[pos] = mono * w;

                // Fractional read behind pos with linear interpolation. The decrement makes i0 the
                // floor for negative values, and & 255 wraps them. Example: pos 3 with delay 10.25
                // gives idx -7.25, i0 -8 and frac 0.75, reading ring[248] · 0.25 + ring[249] ·
                // 0.75.
                float idx = pos - (dL0 + dDL * u);
                int i0 = (int)idx;
                if (i0 > idx) i0--;
                float frac = idx - i0;
                float sL = ring[i0 & 255] * (1f - frac) + ring[i0 + 1 & 255] * frac;
                idx = pos - (dR0 + dDR * u);
                i0 = (int)idx;
                if (i0 > idx) i0--;
                frac = idx - i0;
                float sR = ring[i0 & 255] * (1f - frac) + ring[i0 + 1 & 255] * frac;
                pos = pos + 1 & 255;

                // First-order head shadow; an hfL or hfR of 1 passes that ear unchanged.
                hL += hfL * (sL - hL); sL = hL;
                hR += hfR * (sR - hR); sR = hR;
                if (shading)
                {
                    // bL and bR are 2500 Hz lowpasses, and subtracting shade times the part above
                    // them dulls sound from behind.
                    bL += back * (sL - bL);
                    sL -= shade * (sL - bL);
                    bR += back * (sR - bR);
                    sR -= shade * (sR - bR);
                }
                float yL = sL, yR = sR;
                if (notching)
                {
                    yL = nB0 * sL + nB1 * x1L + nB2 * x2L - nA1 * y1L - nA2 * y2L;
                    yR = nB0 * sR + nB1 * x1R + nB2 * x2R - nA1 * y1R - nA2 * y2R;
                }
                // The history shifts even when no dip is applied, so a dip switched on later
                // starts from real samples.
                x2L = x1L; x1L = sL; y2L = y1L; y1L = yL;
                x2R = x1R; x1R = sR; y2R = y1R; y1R = yR;

                data[i] = yL * (gL0 + dGL * u) + sideOut;
                data[i + 1] = yR * (gR0 + dGR * u) - sideOut;
                // Channels past the front pair are silenced, so all sound is on the first two.
                for (int c = 2; c < ch; c++) data[i + c] = 0f;
            }
            m_pos = pos;
            m_mono = mono; m_side = side;
            m_headL = hL; m_headR = hR; m_backL = bL; m_backR = bR;
            m_x1L = x1L; m_x2L = x2L; m_y1L = y1L; m_y2L = y2L;
            m_x1R = x1R; m_x2R = x2R; m_y1R = y1R; m_y2R = y2R;
        }

        /// <summary>
        /// Copies the ring and channel states into the scratch arrays and returns every scalar
        /// state, so RestoreDsp can undo one run of either path. Only one snapshot can be held at a
        /// time, because the arrays are shared.
        /// </summary>
        private DspSnapshot SnapshotDsp()
        {
            Array.Copy(m_ring, m_crossRing, Ring);
            Array.Copy(m_state, m_crossState, m_state.Length);
            return new DspSnapshot
            {
                Gain = m_gain, Cutoff = m_cutoff, Mono = m_mono, Side = m_side,
                DelayL = m_delayL, DelayR = m_delayR, HeadL = m_headL, HeadR = m_headR,
                BackL = m_backL, BackR = m_backR, GainL = m_gainL, GainR = m_gainR,
                X1L = m_x1L, X2L = m_x2L, Y1L = m_y1L, Y2L = m_y2L,
                X1R = m_x1R, X2R = m_x2R, Y1R = m_y1R, Y2R = m_y2R,
                Position = m_pos, Primed = m_primed,
            };
        }

        private void RestoreDsp(DspSnapshot s)
        {
            Array.Copy(m_crossRing, m_ring, Ring);
            Array.Copy(m_crossState, m_state, m_state.Length);
            m_gain = s.Gain; m_cutoff = s.Cutoff; m_mono = s.Mono; m_side = s.Side;
            m_delayL = s.DelayL; m_delayR = s.DelayR;
            m_headL = s.HeadL; m_headR = s.HeadR; m_backL = s.BackL; m_backR = s.BackR;
            m_gainL = s.GainL; m_gainR = s.GainR;
            m_x1L = s.X1L; m_x2L = s.X2L; m_y1L = s.Y1L; m_y2L = s.Y2L;
            m_x1R = s.X1R; m_x2R = s.X2R; m_y1R = s.Y1R; m_y2R = s.Y2R;
            m_pos = s.Position; m_primed = s.Primed;
        }

        /// <summary>
        /// Allocates outside the audio callback. Without a recorded need, the size is the larger of
        /// 2048 and twice Unity's DSP buffer length; an existing buffer that is large enough is
        /// kept.
        /// </summary>
        internal void PrepareCrossfade()
        {
            if (m_crossRing == null) m_crossRing = new float[Ring];
            if (m_crossState == null) m_crossState = new float[m_state.Length];
            int need = m_crossNeeded;
            if (m_cross != null && m_cross.Length >= need) return;
            if (need <= 0)
            {
                int b, n;
                AudioSettings.GetDSPBufferSize(out b, out n);
                need = Mathf.Max(2048, b * 2);
            }
            m_cross = new float[Mathf.Max(need, 2048)];
        }

        private void Crossfade(float[] data, int ch, float tg, float tc, bool toFull)
        {
            float[] old = m_cross;
            if (old == null || old.Length < data.Length || m_crossRing == null || m_crossState == null)
            {
                // Not prepared for this buffer size: remember the size for the next prepare
                // and take the whole buffer on the new path now.
                if (Diagnostics) Interlocked.Increment(ref s_crossfadeUnprepared);
                if (data.Length > m_crossNeeded) m_crossNeeded = data.Length;
                if (toFull) Spatialize(data, ch, tg, tc);
                else Pan2(data, ch, tg, tc);
                return;
            }
            if (Diagnostics) Interlocked.Increment(ref s_qualityTransitions);
            // The outgoing path runs on a copy of the input, then the states are restored so the
            // incoming path starts from the same state. Only the incoming path's state carries on.
            Array.Copy(data, old, data.Length);
            var before = SnapshotDsp();
            if (toFull) Pan2(old, ch, tg, tc);
            else Spatialize(old, ch, tg, tc);
            RestoreDsp(before);
            if (toFull) Spatialize(data, ch, tg, tc);
            else Pan2(data, ch, tg, tc);
            int frames = data.Length / ch;
            // Linear crossfade that reaches the new path exactly at the last frame. Example: 512
            // frames give weights 0, 1/511, …, 1, and a single frame takes the new path fully.
            float invd = 1f / Mathf.Max(1, frames - 1);
            for (int f = 0, i = 0; f < frames; f++)
            {
                float o = frames > 1 ? f * invd : 1f;
                for (int c = 0; c < ch; c++, i++) data[i] = old[i] + (data[i] - old[i]) * o;
            }
        }

        // -----------------------------------------------------------------
        // Light mode: the front pair filtered and level-panned, the other channels silenced
        // -----------------------------------------------------------------
        private void Pan2(float[] data, int ch, float tg, float tc)
        {
            // Light mode: the first two channels go through the one-pole lowpass in m_state[0] and
            // m_state[1] and get the same level cues as Spatialize, with no delay, shadow or dip.
            int frames = data.Length / ch;
            if (frames == 0) return;
            // Clearing m_primed makes Spatialize refill its delay line the next time it is used.
            m_primed = false;
            float k = Glide(frames);
            float g0 = m_gain;
            float g = Mathf.Abs(tg - m_gain) < 0.0001f ? tg : m_gain + (tg - m_gain) * k;
            m_cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(m_cutoff), Mathf.Log(tc), k));
            m_gain = g;
            float a = m_cutoff >= 20000f ? 1f : 1f - Mathf.Exp(-2 * Mathf.PI * m_cutoff / s_rate);

            float dx = Mathf.Clamp(m_dx, -1, 1);
            float scale = (1f - Width) * Strength;
            float s = Mathf.Abs(dx);
            float headLV = 1f + 0.2f * s * scale;
            float headRV = Mathf.Max(0.1f, 1f - 0.5f * s * scale);
            // The far ear (left when dx is positive) gets the lower level; straight ahead both
            // stay 1.
            float tL = dx > 0f ? headRV : headLV;
            float tR = dx < 0f ? headRV : headLV;
            float l0 = m_gainL, r0 = m_gainR;
            m_gainL = tL; m_gainR = tR;

            float l1 = m_state[0]; float l2 = m_state[1];
            float inv = 1f / frames;
            float dg = g - g0, dL = tL - l0, dR = tR - r0;
            int o = 0;
            for (int f = 0; f < frames; f++)
            {
                float k2 = f * inv;
                float w = g0 + dg * k2;
                l1 += a * (data[o] - l1);
                l2 += a * (data[o + 1] - l2);
                // Gain and ear level both ramp linearly across the buffer.
                data[o] = l1 * w * (l0 + dL * k2);
                data[o + 1] = l2 * w * (r0 + dR * k2);
                for (int c = 2; c < ch; c++) data[o + c] = 0f;
                o += ch;
            }
            m_state[0] = l1; m_state[1] = l2;
        }

        private static float Glide(int frames)
        {
            // Share of the way covered over frames samples with a 150 ms time constant. Example:
            // 1024 frames at 48000 Hz give 1 - e^(-1024/7200), about 0.133.
            return 1f - Mathf.Exp(-frames / (0.150f * s_rate));
        }


        /// <summary>
        /// Scalar state of the DSP paths saved by SnapshotDsp; the ring and channel arrays go to
        /// m_crossRing and m_crossState.
        /// </summary>
        private struct DspSnapshot
        {
            internal float Gain, Cutoff, Mono, Side;
            internal float DelayL, DelayR, HeadL, HeadR, BackL, BackR, GainL, GainR;
            internal float X1L, X2L, Y1L, Y2L, X1R, X2R, Y1R, Y2R;
            internal int Position;
            internal bool Primed;
        }

        /// <summary>
        /// A retired echo ring paired with the filter whose reader count decides when the ring may
        /// return to the pool.
        /// </summary>
        private struct RetiredEcho { internal AcousticFilter Owner; internal float[] Samples; }

        internal enum Kinds : byte { Sfx, Voice, Ocean, Other, Menu, Ambient }

    }
}
