/*
 * Gathers acoustic diagnostics while debug logging is on and writes them to the plugin log in
 * batches. Record and RecordGeometry append filter gain/cutoff jumps and geometry events into
 * fixed-size ring buffers, and they count any entries that get overwritten. Emit is the batch
 * step. It ranks the currently playing filters by an estimated loudness score, then flushes and
 * clears both ring buffers. It also reports clip names shared by several looping sources, and
 * finally writes a snapshot header with one line per ranked filter. All line building reuses one
 * StringBuilder and preallocated arrays. The ring counters are reset only by the flush routines
 * that Emit calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ElmeLix
{
    internal static class AcousticTrace
    {
        /// <summary>
        /// One logged gain/cutoff jump of an audible filter. It keeps the world generation current
        /// when it was recorded and the severity used to rank it later.
        /// </summary>
        private struct Change
        {
            internal float At;
            internal string Name;
            internal string Path;
            internal int Generation;
            internal float OldGain, NewGain, OldCut, NewCut;
            internal float Severity;
        }
        /// <summary>
        /// One geometry event as passed to RecordGeometry, stamped with the time it was recorded.
        /// </summary>
        private struct WorldChange
        {
            internal float Time;
            internal Vector3 Position;
            internal int Generation;
            internal bool Global;
            internal bool Door;
        }

        /// <summary>
        /// Snapshot number, incremented once for each Emit call that gets past its guard.
        /// </summary>
        private static int s_emitted;
        private const int Top = 24;
        /// <summary>
        /// Loudest-first list that Emit rebuilds on every call. TopScores holds the matching
        /// scores, and slots stay null when fewer sources qualify.
        /// </summary>
        private static readonly AcousticFilter[] TopSources = new AcousticFilter[Top];
        private static readonly float[] TopScores = new float[Top];
        /// <summary>
        /// Single line buffer shared by all emit routines. Each line clears it by setting Length to
        /// 0 before appending.
        /// </summary>
        private static readonly StringBuilder Text = new StringBuilder(5200);

        private const int History = 512;
        private const int TransitionLogLimit = 24;
        private const int GeometryLogLimit = 12;
        /// <summary>
        /// Transition ring buffer. s_write is the next slot to fill, s_count is the number of
        /// retained entries (at most History), and s_dropped counts older entries overwritten since
        /// the last flush.
        /// </summary>
        private static readonly Change[] Changes = new Change[History];
        /// <summary>
        /// Geometry ring buffer using the same write/count/dropped scheme, sized by EventHistory
        /// (64).
        /// </summary>
        private static readonly WorldChange[] WorldChanges = new WorldChange[EventHistory];
        /// <summary>
        /// Scratch top list for EmitTransitions: indices into Changes, kept sorted by descending
        /// SignificantWeight.
        /// </summary>
        private static readonly int[] SignificantIndex = new int[TransitionLogLimit];
        private static readonly float[] SignificantWeight = new float[TransitionLogLimit];
        private static int s_write, s_count, s_dropped;
        private const int EventHistory = 64;
        private static int s_eventWrite, s_eventCount, s_eventDropped;

        /// <summary>
        /// Only audible sources are recorded (playing, unmuted, not virtual), and only jumps of at
        /// least 1.5 dB in gain or 0.3 natural-log units in cutoff.
        /// </summary>
        internal static void Record(AcousticFilter f, float oldGain, float oldCut, float newGain, float newCut)
        {
            if (!Plugin.DebugLog.Value || f == null || f.Source == null
                || !f.Source.isPlaying || f.Source.mute || f.Source.isVirtual) return;
            // Both gains are floored at 1e-5, so a gain of zero still gives a finite dB value. For
            // example, 1.0 -> 0.5 yields about 6.02 dB.
            float gainDb = Mathf.Abs(20f * Mathf.Log10(Mathf.Max(1e-5f, newGain) / Mathf.Max(1e-5f, oldGain)));
            // Cutoffs are floored at 1 Hz before taking the natural log of their ratio. For
            // example, 5000 -> 2500 Hz gives ln 2 ≈ 0.69.
            float logDist = Mathf.Abs(Mathf.Log(Mathf.Max(1f, newCut) / Mathf.Max(1f, oldCut)));
            // A change is skipped only when both measures fall below their thresholds, so either
            // kind of jump alone is enough to record it.
            if (gainDb < 1.5f && logDist < 0.3f) return;
            // Severity puts both measures on one scale by weighting the log cutoff distance by 5.
            // The examples above give max(6.02, 3.47) = 6.02.
            Changes[s_write] = new Change {
                At = Time.time, Name = f.gameObject.name, Path = f.AcousticPath,
                Generation = Occlusion.WorldGen, OldGain = oldGain, NewGain = newGain,
                OldCut = oldCut, NewCut = newCut, Severity = Mathf.Max(gainDb, logDist * 5f)
            };
            // Once the buffer is full, the write index wraps and overwrites the oldest entry, so
            // retained entries stay in time order.
            s_write = (s_write + 1) % History;
            if (s_count < History) s_count++; else s_dropped++; // retained entries remain time-ordered
        }

        /// <summary>
        /// Picks up to TransitionLogLimit (24) buffered transitions by severity using only the
        /// fixed arrays, logs them strongest first, and then empties the buffer.
        /// </summary>
        private static void EmitTransitions()
        {
            if (s_count == 0) return;
            // Index of the oldest retained entry. With s_write 5 and s_count 3 it is 2; when the
            // buffer is full it equals s_write.
            int start = (s_write - s_count + History) % History;
            int significantCount = 0;
            // Keep only the strongest transitions. A generation cannot require
            // thousands of preformatted log strings or allocate a temporary list.
            for (int index = 0; index < s_count; index++)
            {
                int changeIndex = (start + index) % History;
                float severity = Changes[changeIndex].Severity;
                // Finds the first slot whose weight is strictly lower. Equal severities land after
                // existing ones, so the earlier-recorded change keeps the higher rank.
                int insert = 0;
                while (insert < significantCount && severity <= SignificantWeight[insert]) insert++;
                // The change is weaker than all 24 kept entries, so it is not inserted.
                if (insert >= TransitionLogLimit) continue;
                // Shifting starts at the last used slot, or at the final slot when the list is
                // full, so the weakest entry falls off the end.
                int moveTo = Mathf.Min(significantCount, TransitionLogLimit - 1);
                for (int i = moveTo; i > insert; i--)
                {
                    SignificantIndex[i] = SignificantIndex[i - 1];
                    SignificantWeight[i] = SignificantWeight[i - 1];
                }
                SignificantIndex[insert] = changeIndex;
                SignificantWeight[insert] = severity;
                if (significantCount < TransitionLogLimit) significantCount++;
            }
            // The header counts every retained transition, but only the ranked ones get their own
            // line.
            Plugin.Log.LogInfo("[acoustics.trace] significant transitions=" + s_count
                + ", overwritten=" + s_dropped + ", strongestLogged=" + significantCount
                + " (threshold: >=1.5 dB gain or >=0.30 log-cutoff)");
            for (int rank = 0; rank < significantCount; rank++)
            {
                Change c = Changes[SignificantIndex[rank]];
                Text.Length = 0;
                Text.Append("[acoustics.trace.transition] t=").Append(c.At.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" source=").Append(c.Name)
                    .Append(" pathAtUpdate=").Append(c.Path)
                    .Append(" world=").Append(c.Generation)
                    .Append(" gain=").Append(c.OldGain.ToString("F4", CultureInfo.InvariantCulture)).Append("->")
                    .Append(c.NewGain.ToString("F4", CultureInfo.InvariantCulture))
                    .Append(" cut=").Append(c.OldCut.ToString("F0", CultureInfo.InvariantCulture)).Append("->")
                    .Append(c.NewCut.ToString("F0", CultureInfo.InvariantCulture)).Append("Hz");
                Plugin.Log.LogInfo(Text.ToString());
            }
            // Zeroing the counts empties the buffer. s_write is left as is because start is always
            // computed relative to it.
            s_count = s_dropped = 0;
        }

        internal static void RecordGeometry(Vector3 position, bool global, bool door, int generation)
        {
            // Geometry events are buffered only while debug logging is on; otherwise nothing is
            // kept.
            if (Plugin.DebugLog == null || !Plugin.DebugLog.Value) return;
            WorldChanges[s_eventWrite] = new WorldChange { Time = Time.time, Position = position,
                Global = global, Door = door, Generation = generation };
            s_eventWrite = (s_eventWrite + 1) % EventHistory;
            if (s_eventCount < EventHistory) s_eventCount++; else s_eventDropped++;
        }

        /// <summary>
        /// Logs a count header, then the newest geometry events in time order, then empties the
        /// geometry buffer.
        /// </summary>
        private static void EmitGeometryChanges()
        {
            if (s_eventCount == 0) return;
            Plugin.Log.LogInfo("[acoustics.trace] geometryChanges=" + s_eventCount + " overwritten=" + s_eventDropped);
            int first = (s_eventWrite - s_eventCount + EventHistory) % EventHistory;
            // Only the newest GeometryLogLimit (12) events are printed. With 40 retained, indices
            // 28 through 39 counted from first are printed, oldest of those first.
            int logged = Mathf.Min(s_eventCount, GeometryLogLimit);
            for (int index = s_eventCount - logged; index < s_eventCount; index++)
            {
                WorldChange c = WorldChanges[(first + index) % EventHistory];
                Text.Length = 0;
                Text.Append("[acoustics.trace.geometry] t=").Append(c.Time.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" generation=").Append(c.Generation)
                    .Append(" kind=").Append(c.Global ? "global" : c.Door ? "door" : "localized")
                    .Append(" at=").Append(c.Position.x.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(c.Position.y.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(c.Position.z.ToString("F2", CultureInfo.InvariantCulture));
                Plugin.Log.LogInfo(Text.ToString());
            }
            // Zeroing the counters empties the buffer for the next Emit.
            s_eventCount = s_eventDropped = 0;
        }

        /// <summary>
        /// Ranks clip names by case-insensitive substring: 3 for fire-like names, 2 for the
        /// rotating or cloth names, and 0 otherwise. The rank only orders the polyphony report.
        /// </summary>
        private static int LoopPriority(string clip)
        {
            string lower = clip.ToLowerInvariant();
            if (lower.Contains("fire") || lower.Contains("brazier") || lower.Contains("sconce")) return 3;
            if (lower.Contains("propeller") || lower.Contains("linen")
                || lower.Contains("spinning") || lower.Contains("windmill")) return 2;
            return 0;
        }

        private static void EmitConcurrentLoops()
        {
            // Groups looping sources that are not ambient or outside by exact clip name, so
            // separate placements of one clip can be compared. Sources without a clip or with an
            // empty clip name are skipped.
            var groups = new Dictionary<string, List<AcousticFilter>>(System.StringComparer.Ordinal);
            foreach (var live in AcousticFilter.Live)
            {
                if (live == null || live.Source == null || !live.Source.loop
                    || live.Source.clip == null || live.Kind == AcousticFilter.Kinds.Ambient
                    || live.Kind == AcousticFilter.Kinds.Outside) continue;
                string key = live.Source.clip.name;
                if (string.IsNullOrEmpty(key)) continue;
                List<AcousticFilter> group;
                if (!groups.TryGetValue(key, out group)) groups[key] = group = new List<AcousticFilter>(4);
                group.Add(live);
            }
            // Higher-priority clip names come first, then ordinal name order, so the report order
            // stays stable from one snapshot to the next.
            List<string> names = new List<string>(groups.Keys);
            names.Sort((a, b) => {
                int byPriority = LoopPriority(b).CompareTo(LoopPriority(a));
                return byPriority != 0 ? byPriority : System.StringComparer.Ordinal.Compare(a, b);
            });
            int logged = 0;
            foreach (string clip in names)
            {
                List<AcousticFilter> group = groups[clip];
                // A clip used by only one source has nothing to compete with, so it is not
                // reported.
                if (group.Count < 2) continue;
                int playing = 0, virtualCount = 0, disabled = 0;
                foreach (AcousticFilter f in group)
                {
                    if (f.Source.isPlaying) playing++;
                    // Virtual instances are counted only among the playing ones.
                    if (f.Source.isPlaying && f.Source.isVirtual) virtualCount++;
                    if (!f.Source.enabled) disabled++;
                }
                // Counts are gathered before this check, but at most 8 groups are printed. The
                // loop stops at the ninth group with two or more instances.
                if (logged++ >= 8) break;
                Plugin.Log.LogInfo("[acoustics.polyphony] clip=" + clip + " instances=" + group.Count
                    + " playing=" + playing + " virtual=" + virtualCount + " disabled=" + disabled);
                // Rank only this already-small group; the global source count stays separate.
                group.Sort((a, b) => (b.Source.volume * Budget.Open(b) * b.TargetGain)
                    .CompareTo(a.Source.volume * Budget.Open(a) * a.TargetGain));
                // The group was just sorted loudest first by volume × Budget.Open × TargetGain,
                // and at most five of its instances are printed.
                int instanceLimit = Mathf.Min(5, group.Count);
                for (int rank = 0; rank < instanceLimit; rank++)
                {
                    AcousticFilter f = group[rank];
                    AudioSource src = f.Source;
                    Text.Length = 0;
                    // phaseSamples is -1 for an instance that is not playing, which keeps it
                    // distinct from a playing source at sample 0.
                    Text.Append("[acoustics.polyphony.source] clip=").Append(clip)
                        .Append(" id=").Append(src.GetInstanceID())
                        .Append(" name=").Append(f.gameObject.name)
                        .Append(" playing=").Append(src.isPlaying)
                        .Append(" enabled=").Append(src.enabled)
                        .Append(" virtual=").Append(src.isVirtual)
                        .Append(" mute=").Append(src.mute)
                        .Append(" hrtf=").Append(f.Hrtf)
                        .Append(" priority=").Append(src.priority)
                        .Append(" phaseSamples=").Append(src.isPlaying ? src.timeSamples : -1)
                        .Append(" clipSamples=").Append(src.clip.samples)
                        .Append(" volume=").Append(src.volume.ToString("F3", CultureInfo.InvariantCulture))
                        .Append(" distance=").Append(f.LastDist.ToString("F1", CultureInfo.InvariantCulture))
                        .Append(" authoredRange=").Append(f.AuthoredMaxDistance.ToString("F2", CultureInfo.InvariantCulture))
                        .Append(" nearFalloff=").Append(Budget.Open(f).ToString("F4", CultureInfo.InvariantCulture))
                        .Append(" WAactive=").Append(f.Active)
                        .Append(" WAgain=").Append(f.TargetGain.ToString("F4", CultureInfo.InvariantCulture))
                        .Append(" sourceLevel=").Append(f.SourceLevel.ToString("F4", CultureInfo.InvariantCulture))
                        .Append(" actualDSP=").Append(f.DspGain.ToString("F4", CultureInfo.InvariantCulture))
                        .Append(" outputRMS=").Append(f.LastOutputRms.ToString("F5", CultureInfo.InvariantCulture))
                        .Append(" path=").Append(f.AcousticPath)
                        .Append(" at=").Append(f.transform.position.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                        .Append(f.transform.position.y.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
                        .Append(f.transform.position.z.ToString("F1", CultureInfo.InvariantCulture));
                    Plugin.Log.LogInfo(Text.ToString());
                }
            }
        }

        internal static void Emit()
        {
            // Both debug logging and the plugin must be enabled. Otherwise nothing is flushed and
            // the ring buffers keep their contents.
            if (!Plugin.DebugLog.Value || !Plugin.Enabled.Value) return;

            // The top list is rebuilt from scratch for every snapshot.
            for (int i = 0; i < Top; i++) { TopSources[i] = null; TopScores[i] = 0f; }
            int playing = 0, active = 0, routed = 0, stale = 0, ranked = 0;
            float maxStale = 0f;
            foreach (AcousticFilter f in AcousticFilter.Live)
            {
                // Only playing sources count toward any statistic or the ranking.
                if (f == null || f.Source == null || !f.Source.isPlaying) continue;
                playing++;
                if (f.Active) active++;
                if (f.Routed) routed++;
                // Time since the source's acoustic path was last resolved, clamped so it never
                // goes negative.
                float age = Mathf.Max(0f, Time.time - f.AcousticResolvedAt);
                // Staleness is judged only for placed sources; an age over 2 s counts as stale.
                if (f.Placed && age > 2f) stale++;
                if (age > maxStale && f.Placed) maxStale = age;
                // Muted, virtual or zero-volume sources are counted above but never ranked.
                if (f.Source.mute || f.Source.isVirtual || f.Source.volume <= 0f) continue;
                // Example: volume 0.8 with Open × TargetGain of 0.5 scores 0.4. The 1e-5 floor
                // keeps a fully attenuated source rankable, and an inactive source is cut to 5%,
                // which gives 0.02 here.
                float score = Mathf.Max(0f, f.Source.volume) * Mathf.Max(1e-5f,
                        Budget.Open(f) * f.TargetGain);
                if (!f.Active) score *= 0.05f;
                if (score <= 0f) continue;
                ranked++;
                // Inserts before the first strictly lower score, shifting later entries down and
                // dropping the 24th. Ties keep the earlier-visited source ahead.
                for (int i = 0; i < Top; i++) if (!(score <= TopScores[i]))
                {
                    for (int j = Top - 1; j > i; j--)
                    { TopScores[j] = TopScores[j - 1]; TopSources[j] = TopSources[j - 1]; }
                    TopScores[i] = score; TopSources[i] = f; break;
                }
            }

            // Buffered events are flushed, and their buffers cleared, before the snapshot header,
            // so each snapshot follows what changed since the previous flush.
            EmitGeometryChanges();
            EmitTransitions();

            // One global clip can otherwise look healthy while several independent
            // placements on the same fire, cart, or shared timer silence each other.
            EmitConcurrentLoops();

            Text.Length = 0;
            // selected is capped at Top because only 24 sources get their own line below.
            Text.Append("[acoustics.trace] snapshot=").Append(++s_emitted)
                .Append(" time=").Append(Time.time.ToString("F2", CultureInfo.InvariantCulture))
                .Append(" playing=").Append(playing).Append(" active=").Append(active)
                .Append(" routed=").Append(routed).Append(" pathOlderThan2s=").Append(stale)
                .Append(" maxPathAge=").Append(maxStale.ToString("F2", CultureInfo.InvariantCulture))
                .Append("s selected=").Append(Mathf.Min(ranked, Top)).Append(" (estimated, not final rendered output)");
            Plugin.Log.LogInfo(Text.ToString());

            for (int i = 0; i < Top; i++)
            {
                // Empty slots remain when fewer than 24 sources were ranked.
                AcousticFilter f = TopSources[i]; if (f == null) continue;
                AudioSource src = f.Source;
                float pathAge = Mathf.Max(0f, Time.time - f.AcousticResolvedAt);
                float estimatedGain = f.EstimatedCompositeGain;
                float estimatedCutoff = f.EstimatedCompositeCutoff;
                // The 1e-6 floor bottoms the printed level at -120 dB.
                float estimatedDb = 20f * Mathf.Log10(Mathf.Max(1e-6f, estimatedGain));
                Text.Length = 0;
                // processingChange prints with an explicit sign, such as +3.0 or -1.5, and 0.0 for
                // no change.
                Text.Append("[acoustics.trace] #").Append(i + 1)
                    .Append(" name=").Append(f.gameObject.name)
                    .Append(" kind=").Append(f.Kind)
                    .Append(" clip=").Append(src.clip != null ? src.clip.name : "(stream/none)")
                    .Append(" volume=").Append(src.volume.ToString("F3", CultureInfo.InvariantCulture))
                    .Append(" dist=").Append(f.LastDist.ToString("F2", CultureInfo.InvariantCulture))
                    .Append("m active=").Append(f.Active)
                    .Append(" spatial=").Append(src.spatialBlend.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" virtual=").Append(src.isVirtual)
                    .Append(" muted=").Append(src.mute)
                    .Append(" priority=").Append(src.priority)
                    .Append(" pitch=").Append(src.pitch.ToString("F3", CultureInfo.InvariantCulture))
                    .Append(" path=").Append(f.AcousticPath)
                    .Append(" paths=").Append(f.AcousticRouteCount)
                    .Append(" routed=").Append(f.Routed)
                    .Append(" spread=").Append(f.RouteSpread.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" age=").Append(pathAge.ToString("F2", CultureInfo.InvariantCulture))
                    .Append("s")
                    .Append(" world=").Append(f.AcousticGeneration).Append('/').Append(Occlusion.WorldGen)
                    .Append(" occ=").Append(f.LastOcc.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" coverage=").Append(f.LastCoverage.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" volumeRays=").Append(f.LastVolumeSamples)
                    .Append(" wallGain=").Append(f.TargetGain.ToString("F4", CultureInfo.InvariantCulture))
                    .Append(" wallLowpass=").Append(f.TargetCutoff.ToString("F0", CultureInfo.InvariantCulture))
                    .Append("Hz")
                    .Append(" airLowpass=").Append(f.AirCutoff.ToString("F0", CultureInfo.InvariantCulture))
                    .Append("Hz")
                    .Append(" distGain=").Append(f.DistanceGain.ToString("F3", CultureInfo.InvariantCulture))
                    .Append(" sourceGain=").Append(f.SourceLevel.ToString("F3", CultureInfo.InvariantCulture))
                    .Append(" targetDSP=").Append(estimatedGain.ToString("F4", CultureInfo.InvariantCulture))
                    .Append(" (").Append(estimatedDb.ToString("F1", CultureInfo.InvariantCulture))
                    .Append("dB)").Append(" targetDSPcut=").Append(estimatedCutoff.ToString("F0", CultureInfo.InvariantCulture))
                    .Append("Hz")
                    .Append(" actualDSP=").Append(f.DspGain.ToString("F4", CultureInfo.InvariantCulture))
                    .Append(" actualDSPcut=").Append(f.DspCutoff.ToString("F0", CultureInfo.InvariantCulture))
                    .Append("Hz")
                    .Append(" meterSamples=").Append(f.LastMeterSamples)
                    .Append(" meterDropped=").Append(f.LastDroppedMeterPackets)
                    .Append(" inputRMS=").Append(f.LastInputRms.ToString("F5", CultureInfo.InvariantCulture))
                    .Append(" outputRMS=").Append(f.LastOutputRms.ToString("F5", CultureInfo.InvariantCulture))
                    .Append(" processingChange=").Append(f.LastProcessingDb
                        .ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture)).Append("dB")
                    .Append(" hrtf=").Append(f.Hrtf)
                    .Append(" doppler=").Append(f.Doppler.ToString("F3", CultureInfo.InvariantCulture))
                    .Append(" water=").Append(f.UnderAmount.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" reverbSend=").Append(src.reverbZoneMix.ToString("F3", CultureInfo.InvariantCulture))
                    .Append(" sourcePos=")
                    .Append(f.transform.position.x.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.transform.position.y.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(f.transform.position.z.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(" listenerPos=")
                    .Append(Hearing.At.x.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(Hearing.At.y.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(Hearing.At.z.ToString("F2", CultureInfo.InvariantCulture));
                // Route distance is printed only for routed sources, measured from the listener to
                // RoutePoint.
                if (f.Routed)
                {
                    Vector3 rd = f.RoutePoint - Hearing.At;
                    Text.Append(" routeDist=").Append(rd.magnitude.ToString("F2", CultureInfo.InvariantCulture)).Append('m');
                }
                if (f.Records != null)
                {
                    // Counts valid edge records and sums the pending counts of every non-null
                    // record, treating negative pending values as zero.
                    int pending = 0, valid = 0;
                    foreach (Corners.Record edge in f.Records)
                    {
                        if (edge == null) continue;
                        if (edge.Valid) valid++;
                        pending += Mathf.Max(0, edge.Pending);
                    }
                    Text.Append(" edges=").Append(valid).Append(" pending=").Append(pending);
                }
                Plugin.Log.LogInfo(Text.ToString());
            }
        }
    }
}
