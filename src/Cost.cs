using System.Diagnostics;

namespace ElmeLix
{
	/// <summary>
	/// Main thread timings of the mod's own work, kept only while the debug log is on and reported and reset with it.
	/// </summary>
	internal static class Cost
	{
		internal struct Stat { internal long Total, Worst; internal int Calls; internal bool WorstGc; }
		internal static Stat Tick, Scan, Sound, Measure, Batch, Recheck, Follow, Dirs, Rays, Rest, Budget, Travel;

		/// <summary>
		/// Zero means not timed, and Add and AddTick then ignore the call, so timing costs nothing
		/// while the log is off.
		/// </summary>
		internal static long Start() { return Plugin.DebugLog.Value ? Stopwatch.GetTimestamp() : 0L; }
		internal static void Add(ref Stat s, long start)
		{
			if (start == 0) return;
			long t = Stopwatch.GetTimestamp() - start;
			s.Total += t; s.Calls++;
			if (t > s.Worst) s.Worst = t;
		}
		// For time measured elsewhere.
		internal static void AddTicks(ref Stat s, long t) { s.Total += t; s.Calls++; if (t > s.Worst) s.Worst = t; }

		// The whole turn of the loop, noting whether the garbage collector ran during the worst one.
		internal static void AddTick(long start, int gcBefore)
		{
			if (start == 0) return;
			long t = Stopwatch.GetTimestamp() - start;
			Tick.Total += t; Tick.Calls++;
			// The GC flag refers only to the worst tick. It compares gen-0 collection counts taken
			// before and after.
			if (t > Tick.Worst) { Tick.Worst = t; Tick.WorstGc = System.GC.CollectionCount(0) != gcBefore; }
		}

		private static string Ms(long ticks) { return (ticks * 1000.0 / Stopwatch.Frequency).ToString("F3"); }

		internal static string Report()
		{
			string report = "main thread: room ticks " + Tick.Calls.ToString() + " (" + Ms(Tick.Total) + " ms total, worst " + Ms(Tick.Worst)
				+ " ms" + (Tick.WorstGc ? ", the garbage collector ran in it" : "")
				+ "), zone scans " + Scan.Calls.ToString() + " (worst " + Ms(Scan.Worst)
				+ " ms), sound checks " + Sound.Calls.ToString() + " (" + Ms(Sound.Total) + " ms total, worst " + Ms(Sound.Worst)
				+ " ms); worst per part: measure " + Ms(Measure.Worst) + ", batch " + Ms(Batch.Worst) + ", rechecks " + Ms(Recheck.Worst)
				+ ", following " + Ms(Follow.Worst) + ", directions " + Ms(Dirs.Worst) + ", waiting for ray jobs " + Ms(Rays.Worst)
				+ ", budget " + Ms(Budget.Worst) + ", travel " + Ms(Travel.Worst) + ", the rest " + Ms(Rest.Worst) + " ms";
			// counted anew from each report
			Tick = Scan = Sound = Measure = Batch = Recheck = Follow = Dirs = Rays = Rest = Budget = Travel = default(Stat);
			return report;
		}
	}
}
