using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ElmeLix
{
	/// <summary>
	/// Decides a few times a second which of the playing sounds are processed at all and how many of them get the full
	/// HRTF treatment. The most audible go first, and fewer get it while the audio thread is busy. It also gathers the
	/// audio thread's timings and levels for the debug log.
	/// </summary>
	internal static class Budget
	{
		private const float Every = 0.25f;
		private const float High = 0.20f;   // above this load share the number of sounds corrected for in full drops a step
		private const float Low = 0.10f;    // below which it climbs back two at a time

		internal const int Most = 32;
		internal const int Least = 4;

		private static float s_priorityCutoff;       // the least audible of the full ones on the last step

		private static readonly List<AcousticFilter> Playing = new List<AcousticFilter>(128);
		/// <summary>
		/// Order: always-on first, then loudest, then nearest as the tie-break, so the sort is
		/// deterministic among equal audibility.
		/// </summary>
		private static readonly System.Comparison<AcousticFilter> Audibility = delegate (AcousticFilter a, AcousticFilter b)
		{
			if (a.AlwaysOn != b.AlwaysOn) return a.AlwaysOn ? -1 : 1;	// always-on filters first
			int cmp = b.Audibility.CompareTo(a.Audibility);	// most audible first
			return cmp != 0 ? cmp : a.LastDist.CompareTo(b.LastDist);
		};

		private static float s_next;
		/// <summary>
		/// s_count stays within Least..Most. Three quarters with integer division drops 16 to 12 to
		/// 9.
		/// </summary>
		private static int s_count = 16;	// the number allowed full HRTF, adjusted by the load below
		private static float s_load;
		private static float s_nextEchoDrop;
		private static int s_on;

		private static int s_calls;
		private static int s_hrtfCalls;
		private static float s_echoShare;	// the share of the callbacks' time spent on echoes
		private static long s_stamp;
		private static float s_perCall;		// microseconds per callback

		private static readonly List<KeyValuePair<float, string>> Levels = new List<KeyValuePair<float, string>>();

		/// <summary>Registers a playing filter and decides whether it is processed and in full.</summary>
		internal static void Note(AcousticFilter f, float dist)
		{
			f.LastDist = dist;
			if (!f.InBudget)
			{
				f.InBudget = true;
				Playing.Add(f);
			}
			// Cue filters are kept in the list but are never processed.
			if (f.Cue) { f.Active = false; return; }
			if (!f.enabled) Toggle(f, true);
			if (!f.Active) { f.Active = true; s_on++; }
			// Between steps a new sound is made full only if it is at least as audible as the
			// weakest full one from the last step.
			f.Full = f.AlwaysOn || f.Audibility >= s_priorityCutoff;
		}
		private static void Toggle(AcousticFilter f, bool on)
		{
			// With the debug log off there is no timing, and the counters stay at zero.
			if (!Plugin.DebugLog.Value) { f.enabled = on; return; }
			long t0 = Stopwatch.GetTimestamp();
			f.enabled = on;
			t0 = Stopwatch.GetTimestamp() - t0;
			s_toggles++;
			s_toggleTicks += t0;
			if (t0 > s_toggleWorst) s_toggleWorst = t0;
		}
		private static int s_toggles;
		private static long s_toggleTicks;
		private static long s_toggleWorst;
		internal static string Toggles()
		{
			double in_ms = 1000.0 / Stopwatch.Frequency;
			string m = "filters switched " + s_toggles.ToString() + " times (" + (s_toggleTicks * in_ms).ToString("F3") + " ms total, worst " + (s_toggleWorst * in_ms).ToString("F3") + " ms)";
			s_toggles = 0; s_toggleTicks = 0; s_toggleWorst = 0;
			return m;
		}

		internal static void Step(float now)
		{
			if (now < s_next) return;
			s_next = now + Every;
			AcousticFilter.RefreshOutputFormat();
			AcousticFilter.Diagnostics = Plugin.DebugLog.Value;

			long now_ticks = Stopwatch.GetTimestamp();
			long audio, echo;
			// TakeTicks hands over the audio thread's ticks and counts gathered since the last
			// step, so every figure below covers one interval of about a quarter second.
			audio = AcousticFilter.TakeTicks(out s_calls, out echo, out s_hrtfCalls);
			// The load is the audio thread's ticks over the wall ticks that passed. The first step
			// has no earlier stamp and keeps the old load; an unchanged clock would divide by
			// zero.
			if (s_stamp != 0 && now_ticks > s_stamp)
				s_load = (float)audio / (now_ticks - s_stamp);
			s_echoShare = audio > 0 ? (float)echo / audio : 0f;
			s_perCall = s_calls > 0 ? (float)((audio * 1000000.0) / Stopwatch.Frequency / s_calls) : 0f;
			s_stamp = now_ticks;

			// fewer sounds get the full processing while the audio thread is busy, more again once it is idle
			if (s_load > High) s_count = UnityEngine.Mathf.Max(Least, s_count * 3 / 4);
			else if (s_load < Low) s_count = UnityEngine.Mathf.Min(Most, s_count + 2);

			// sources that are gone or have stopped leave the list
			for (int i = Playing.Count; i-- > 0;)
			{
				AcousticFilter f = Playing[i];
				if (f == null || f.Source == null || !f.Source.isPlaying)
				{
					// The object cast tests the plain reference, so a destroyed Unity filter still
					// gets InBudget cleared. Ambient filters keep their Active flag when they
					// leave the list.
					if ((object)f != null) { f.InBudget = false; if (f != null && f.Kind != AcousticFilter.Kinds.Ambient) f.Active = false; }
					Playing[i] = Playing[Playing.Count - 1]; Playing.RemoveAt(Playing.Count - 1);
				}
			}
			// The loop below hands full processing out in this order, so always-on filters are
			// never counted against s_count.
			Playing.Sort(Audibility);
			int full = 0;
			s_on = 0;
			s_priorityCutoff = 0f;
			foreach (AcousticFilter f in Playing)
			{
				bool on = !f.Cue && f.NeedsWork;
				f.Active = on;
				if (!on) continue;
				s_on++;
				// A sound already full may run up to two past the count, so one near the edge
				// doesn't flip between full and light on every step.
				bool want = f.AlwaysOn || full < s_count || (f.Full && full < s_count + 2);	// a sound that already has one keeps it
				if (!f.AlwaysOn)
				{
					// This records the audibility at the count-th counted filter. Note compares
					// new sounds with it until the next step.
					if (full == s_count - 1) s_priorityCutoff = f.Audibility;	// the least audible of the full ones
					full++;
				}
				f.Full = want;
				if (f.Hrtf) f.PrepareCrossfade();
			}
			// With fewer audible sounds than the count there is no cutoff, so every sound Note
			// sees is full.
			if (full < s_count) s_priorityCutoff = 0f;

			if (now >= s_nextEchoDrop) { s_nextEchoDrop = now + 1f; AcousticFilter.DropEchoes(); }
		}

		/// <summary>Forgets every playing filter.</summary>
		internal static void Clear()
		{
			foreach (AcousticFilter f in Playing) if ((object)f != null) f.InBudget = false;
			Playing.Clear();
			s_on = 0;
			s_priorityCutoff = 0f;
		}

		/// <summary>
		/// For the debug log: how much the processing changed the level overall and for the sounds it changed most,
		/// from the levels the filters metered since the last call.
		/// </summary>
		internal static string Loudness()
		{
			AcousticFilter.Meter = Plugin.DebugLog.Value;

			double level_in = 0;
			double level_out = 0;
			Levels.Clear();
			foreach (AcousticFilter f in Playing)
			{
				// Filters that metered next to nothing are skipped and reset, so they add no log
				// of zero.
				if (f == null || f.MeterIn <= 1e-9) { if (f != null) { f.MeterIn = 0; f.MeterOut = 0; } continue; }
				level_in += f.MeterIn;
				level_out += f.MeterOut;
				// Output is floored at 1e-12 so a silenced filter gives a large negative dB value
				// rather than infinity.
				float ch = (float)(10 * System.Math.Log10(System.Math.Max(1e-12, f.MeterOut) / f.MeterIn));
				Levels.Add(new KeyValuePair<float, string>(ch, f.name + " " + ch.ToString("+0.0;-0.0") + " dB at " + f.LastDist.ToString("F0") + " m" + (f.Full ? "" : " (light)") + " [" + f.Explain() + "]"));
				f.MeterIn = 0; f.MeterOut = 0;
			}
			if (level_in <= 1e-9) return "level: nothing measured";
			// Sorted from the greatest change, cut or boost, down; only the first six are printed.
			Levels.Sort(delegate (KeyValuePair<float, string> a, KeyValuePair<float, string> b) { return System.Math.Abs(b.Key).CompareTo(System.Math.Abs(a.Key)); });

			System.Text.StringBuilder sb = new System.Text.StringBuilder("level after processing " + (10 * System.Math.Log10(level_out / level_in)).ToString("+0.0;-0.0") + " dB overall; most changed:");
			for (int i = 0; i < Levels.Count && i < 6; i++) sb.Append(" " + Levels[i].Value + ";");
			return sb.ToString();
		}

		internal static string Summary()
			=> "processing " + s_on.ToString() + " of " + Playing.Count.ToString() + " playing (full HRTF for the most audible " + s_count.ToString()
				+ "), audio thread " + (s_load * 100f).ToString("F1") + "% in " + s_calls.ToString() + " callbacks (" + s_hrtfCalls.ToString() + " with the HRTF), "
				+ s_perCall.ToString("F1") + " us each, echo " + (s_echoShare * 100f).ToString("F0") + "% of it";
	}
}
