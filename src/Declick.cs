using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace ElmeLix
{
	/// <summary>
	/// Removes the clicks in the game's sound clips from the sample data itself once a clip is loaded. Clips listed in
	/// the embedded table are repaired the way the table says, after checking a printed stretch of samples to make sure
	/// the clip is the one the table was built from; any other clip is searched once on a worker thread and written back
	/// on the main thread.
	///
	/// The table has one tab separated line per clip: name, channels, kind (C, R or -), tails, steps or fixes, the
	/// printed samples as channel:pos:values scaled to 32767, and whether the clip gets a lead-in.
	/// </summary>
	internal static class Declick
	{
		private sealed class Entry
		{
			internal char Kind;
			internal int[] Tail;
			internal List<DeclickMathC.Step>[] Steps;
			internal List<DeclickMath.Fix>[] Fixes;
			internal bool Lead;
			internal int PrintChannel;
			internal int PrintPos;
			internal float[] Print;
			internal float[] Fixed;
			internal bool Differs;
		}

		private static Dictionary<string, Entry> s_table;

		private static readonly HashSet<int> Searched = new HashSet<int>();
		/// <summary>
		/// These are looked up by reflection, and Prepare does nothing when this Unity build lacks
		/// either overload.
		/// </summary>
		private static readonly MethodInfo GetData = typeof(AudioClip).GetMethod("GetData", new Type[] { typeof(float[]), typeof(int) });
		private static readonly MethodInfo SetData = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });

		internal static void Prepare(AudioSource src)
		{
			if (GetData == null || SetData == null) return;
			// Writes back the worker thread's finished searches on the main thread, where SetData
			// is called.
			Apply();
			if (!Plugin.Enabled.Value) return;
			AudioClip clip = src.clip;
			if (!Fits(clip)) return;

			if (Load())
			{
				// Keys are the name and the channel count, matching how Load builds them.
				if (s_table.TryGetValue(clip.name + "|" + clip.channels.ToString(), out Entry entry))
				{
					if (entry.Kind == '-' && !entry.Lead) return;	// listed as clean
					// An entry found to differ once is never tried again; its clip goes to Search
					// instead.
					if (!entry.Differs && Ensure(clip, entry, src.loop)) return;
				}
			}
			Search(clip, src.loop);
		}

		private static bool Fits(AudioClip clip)
		{
			// Only decompressed, loaded clips of 1 to 8 channels, from 1024 samples up to ten
			// seconds, so their data can be read whole.
			return clip != null && clip.loadState == AudioDataLoadState.Loaded && clip.loadType == AudioClipLoadType.DecompressOnLoad
				&& clip.channels >= 1 && clip.channels <= 8 && clip.samples >= 1024 && clip.samples <= clip.frequency * 10;
		}

		/// <summary>
		/// Repairs a clip from its table entry unless the loaded copy is already the repaired one; false when the clip
		/// is not the one the table was built from.
		/// </summary>
		private static bool Ensure(AudioClip clip, Entry entry, bool loop)
		{
			float[] now = ReadPrint(clip, entry);
			if (now == null) { entry.Differs = true; return false; }
			bool again = entry.Fixed != null;
			if (again)
			{
				// The game may reload the clip with its original data. When the samples are nearer
				// the repaired print than the original, the clip is left as it is.
				if (Distance(now, entry.Fixed) <= Distance(now, entry.Print)) return true;	// still the repaired copy
			}
			else if (Distance(now, entry.Print) > 0.004f)
			{
				entry.Differs = true;
				if (Plugin.DebugLog.Value)
					Plugin.Log.LogInfo("[declick] " + clip.name + " isn't the clip the table was built from, searching it instead");
				return false;
			}
			int lead = Repair(clip, entry, loop, out int spots);
			// The repaired print is kept so later calls can tell a repaired copy from a reloaded
			// one.
			entry.Fixed = ReadPrint(clip, entry);
			if (again) s_refixed++; else s_fixed++;
			if (lead > 0) s_leads++;
			if (Plugin.DebugLog.Value)
				Plugin.Log.LogInfo("[declick] " + clip.name + ": " + spots.ToString() + " spots"
					+ (lead > 0 ? ", start moved " + (1000f * lead / clip.frequency).ToString("F1") + " ms with a lead-in" : "")
					+ (again ? " (again: the game reloaded it)" : "")
					+ " [" + s_fixed.ToString() + " clips, " + s_leads.ToString() + " lead-ins, " + s_refixed.ToString() + " redone]");
			return true;
		}

		private static int Repair(AudioClip clip, Entry entry, bool loop, out int spots)
		{
			spots = 0;
			int channels = clip.channels, frames = clip.samples;
			bool lead = entry.Lead && !loop;
			// R entries with no lead-in touch only the stretches around their fixes and never read
			// the whole clip.
			if (entry.Kind == 'R' && !lead)
			{
				spots = FixAt(clip, entry);
				return 0;
			}
			float[] data = new float[frames * channels];
			if (!(bool)GetData.Invoke(clip, new object[] { data, 0 })) return 0;
			if (entry.Kind != '-')
			{
				float[] one = new float[frames];
				for (int c = 0; c < channels; c++)
				{
					for (int i = 0; i < frames; i++) one[i] = data[i * channels + c];
					if (entry.Kind == 'C')
					{
						DeclickMathC.Replay(one, entry.Tail[c], entry.Steps[c]);
						spots += entry.Steps[c] != null ? entry.Steps[c].Count : 0;
					}
					else if (entry.Fixes[c] != null)
					{
						// Fixes past the end of a shorter clip are dropped.
						List<DeclickMath.Fix> fixes = entry.Fixes[c].FindAll(f => f.Pos < frames);
						DeclickMath.Replay(one, 0, frames, fixes);
						spots += fixes.Count;
					}
					for (int i = 0; i < frames; i++) data[i * channels + c] = one[i];
				}
			}
			int moved = lead ? LeadIn(data, channels, frames, clip.frequency) : 0;
			SetData.Invoke(clip, new object[] { data, 0 });
			return moved;
		}

		private static float[] ReadPrint(AudioClip clip, Entry entry)
		{
			int ch = clip.channels;
			// The print starts 8 frames before PrintPos; a window that falls outside the clip or a
			// missing channel yields null, and that counts as a mismatch.
			int start = entry.PrintPos - 8, n = entry.Print.Length;
			if (start < 0 || start + n > clip.samples || entry.PrintChannel >= ch) return null;
			float[] data = new float[n * ch];
			if (!(bool)GetData.Invoke(clip, new object[] { data, start })) return null;
			float[] one = new float[n];
			for (int i = 0; i < n; i++) one[i] = data[i * ch + entry.PrintChannel];
			return one;
		}

		private static float Distance(float[] a, float[] b)
		{
			float d = 0;
			for (int i = 0; i < a.Length; i++) d = Math.Max(d, Math.Abs(a[i] - b[i]));
			return d;
		}

		/// <summary>Replays the listed fixes on only the stretches around them, in groups of nearby ones.</summary>
		private static int FixAt(AudioClip clip, Entry entry)
		{
			int channels = clip.channels, frames = clip.samples;
			int done = 0;
			for (int ch = 0; ch < channels && ch < entry.Fixes.Length; ch++)
			{
				if (entry.Fixes[ch] == null) continue;
				List<DeclickMath.Fix> fixes = entry.Fixes[ch].FindAll(f => f.Pos < frames);
				fixes.Sort((a, b) => a.Pos.CompareTo(b.Pos));
				for (int i = 0, e; i < fixes.Count; i = e)
				{
					e = i + 1;
					while (e < fixes.Count && fixes[e].Pos - fixes[e - 1].Pos <= 272) e++;
					List<DeclickMath.Fix> group = fixes.GetRange(i, e - i);
					// Each window takes 136 frames on either side, clamped to the clip.
					int start = Math.Max(0, group[0].Pos - DeclickMath.Margin);
					int end = Math.Min(frames, group[group.Count - 1].Pos + DeclickMath.Margin);
					float[] window = new float[(end - start) * channels];
					if (!(bool)GetData.Invoke(clip, new object[] { window, start })) continue;
					float[] one = new float[end - start];
					for (int k = 0; k < one.Length; k++) one[k] = window[k * channels + ch];
					DeclickMath.Replay(one, start, frames, group);
					for (int k = 0; k < one.Length; k++) window[k * channels + ch] = one[k];
					SetData.Invoke(clip, new object[] { window, start });
					done += group.Count;
				}
			}
			return done;
		}

		private static void Apply()
		{
			// The lock is shared with the worker threads that add to Ready.
			lock (Ready)
			{
				if (Ready.Count == 0) return;
				foreach (KeyValuePair<AudioClip, float[]> item in Ready)
					if (item.Key != null) SetData.Invoke(item.Key, new object[] { item.Value, 0 });
				Ready.Clear();
			}
		}

		private static readonly List<KeyValuePair<AudioClip, float[]>> Ready = new List<KeyValuePair<AudioClip, float[]>>();

		private static int s_fixed, s_refixed, s_leads;

		/// <summary>
		/// Searches a clip the table does not cover, once per clip, on a worker thread; what it repaired is written back
		/// by the next <see cref="Prepare"/>.
		/// </summary>
		private static void Search(AudioClip clip, bool loop)
		{
			int id = clip.GetInstanceID();
			// Each clip instance is searched only once, even when the search found nothing.
			if (!Searched.Add(id)) return;
			int ch = clip.channels, frames = clip.samples, rate = clip.frequency;
			// The data is read here on the main thread; the worker touches only this copy and the
			// local values.
			float[] data = new float[frames * ch];
			if (!(bool)GetData.Invoke(clip, new object[] { data, 0 })) return;
			string name = clip.name;
			ThreadPool.QueueUserWorkItem(delegate (object _)
			{
				int fixes = 0;
				float[] one = new float[frames];
				for (int c = 0; c < ch; c++)
				{
					for (int i = 0; i < frames; i++) one[i] = data[i * ch + c];
					float[] now = DeclickMath.Clean(one, rate, out int found);
					fixes += found;
					for (int i = 0; i < frames; i++) data[i * ch + c] = now[i];
				}
				// Looping clips never get a lead-in, since shifting them would move the loop seam.
				int lead = loop ? 0 : LeadIn(data, ch, frames, rate);
				if (fixes > 0 || lead > 0)
					lock (Ready) Ready.Add(new KeyValuePair<AudioClip, float[]>(clip, data));
				if (Plugin.DebugLog.Value)
					Plugin.Log.LogInfo("[declick] " + name + " (not in the table): " + fixes.ToString() + " clicks" + (lead > 0 ? ", lead-in" : ""));
			});
		}

		/// <summary>
		/// For a clip that starts loud: moves it later by the silence at its end, up to 3 ms, and fades it in over that
		/// stretch. Returns how many frames it moved, 0 when it left the clip alone.
		/// </summary>
		private static int LeadIn(float[] data, int ch, int frames, int rate)
		{
			float peak = 0f, head = 0f;
			for (int i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
			for (int c = 0; c < ch; c++) head = Mathf.Max(head, Mathf.Abs(data[c]));
			// A start at or below 2% of the peak, or at or below 0.001, counts as quiet and is
			// left alone.
			if (head <= 0.02f * peak || head <= 0.001f) return 0;
			// The shift is at most 3 ms and at least 8 frames; 48 kHz gives 144 frames.
			int room = Mathf.Max(8, rate * 3 / 1000), wait = 0;
			float hush = peak * 0.0001f;
			for (int i = frames - 1; i >= 0 && wait < room; i--, wait++)
			{
				bool still = true;
				for (int c = 0; c < ch; c++)
					if (Mathf.Abs(data[i * ch + c]) > hush) { still = false; break; }
				if (!still) break;
			}
			// The shift takes only as many trailing frames as are silent, so no audible tail is
			// pushed off the end.
			room = Mathf.Min(room, wait);
			// Less than 1 ms of silence is too little for a fade, and the clip is left alone.
			if (room < rate / 1000) return 0;
			// Array.Copy handles the overlap, so shifting right inside the same array is correct.
			Array.Copy(data, 0, data, room * ch, (frames - room) * ch);
			for (int i = 0; i < room; i++)
			{
				// A raised-cosine fade that never reaches 0 or 1, scaling the first shifted frame.
				float w = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * (i + 1) / (room + 1));
				for (int c = 0; c < ch; c++) data[i * ch + c] = data[room * ch + c] * w;
			}
			return room;
		}

		private static bool Load()
		{
			if (s_table != null) return true;
			var table = new Dictionary<string, Entry>();
			try
			{
				// Any parse or read failure leaves an empty table. It is still cached, so the file
				// is not read again, and every clip is then searched.
				using (Stream raw = typeof(Declick).Assembly.GetManifestResourceStream("ElmeLix.DeclickTable.tsv.gz"))
				using (GZipStream gz = new GZipStream(raw, CompressionMode.Decompress))
				using (StreamReader text = new StreamReader(gz))
					for (string line; (line = text.ReadLine()) != null;)
					{
						if (line.Length == 0 || line[0] == '#') continue;
						string[] f = line.Split('\t');
						int ch = int.Parse(f[1]);
						Entry entry = new Entry { Kind = f[2][0], Lead = f[6] == "1" };
						if (entry.Kind == 'C')
						{
							string[] tails = f[3].Split(',');
							entry.Tail = new int[ch];
							entry.Steps = new List<DeclickMathC.Step>[ch];
							for (int c = 0; c < ch; c++)
							{
								entry.Tail[c] = int.Parse(tails[c]);
								entry.Steps[c] = new List<DeclickMathC.Step>();
							}
							if (f[4] != "-")
								foreach (string step in f[4].Split(';'))
								{
									string[] cols = step.Split(':');
									// The first column picks the channel list, and the step goes
									// into that channel's list.
									entry.Steps[int.Parse(cols[0])].Add(new DeclickMathC.Step
									{
										Pos = int.Parse(cols[1]),
										Pass = byte.Parse(cols[2])
									});
								}
						}
						else if (entry.Kind == 'R')
						{
							entry.Fixes = new List<DeclickMath.Fix>[ch];
							foreach (string fix in f[4].Split(';'))
							{
								string[] cols = fix.Split(':');
								int c = int.Parse(cols[0]);
								if (entry.Fixes[c] == null) entry.Fixes[c] = new List<DeclickMath.Fix>();
								entry.Fixes[c].Add(new DeclickMath.Fix
								{
									Pos = int.Parse(cols[1]),
									Round = byte.Parse(cols[2]),
									Passes = byte.Parse(cols[3])
								});
							}
						}
						if (f[5] != "-")
						{
							string[] print = f[5].Split(':');
							entry.PrintChannel = int.Parse(print[0]);
							entry.PrintPos = int.Parse(print[1]);
							string[] values = print[2].Split(',');
							entry.Print = new float[values.Length];
							// Print values are stored as integers scaled by 32767 and turned back
							// into floats here.
							for (int i = 0; i < values.Length; i++) entry.Print[i] = int.Parse(values[i]) / 32767f;
						}
						table[f[0] + "|" + f[1]] = entry;
					}
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("[declick] couldn't read the click table: " + e.Message);
				table.Clear();
			}
			s_table = table;
			return true;
		}
	}
}
