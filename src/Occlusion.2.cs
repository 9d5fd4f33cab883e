using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // Postfix on ZSFX.UpdateReverb.  The listener is the game's active audio listener.
    [HarmonyPatch(typeof(ZSFX), "UpdateReverb")]
    internal static class Occlusion
    {
        // How far short of the source the wall ray stops.
        internal const float SourceClearance = 0.5f;

        /// <summary>
        /// At most eight hits per ray are counted; further walls are ignored.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[8];

        // Muffling by number of walls in the way: 0 none, 1 about 0.6 gain and a
        // low-pass at 1500 Hz, 2 about 0.4 and 800, 3 about 0.28 and 500.  Between,
        // interpolated in log frequency and linearly in gain.
        private static readonly float[] Gain = new float[] { 1.0f, 0.6f, 0.4f, 0.28f };
        /// <summary>
        /// 22000 Hz for no walls leaves the low-pass effectively open.
        /// </summary>
        private static readonly float[] Cutoff = new float[] { 22000.0f, 1500.0f, 800.0f, 500.0f };

        // Per collider: the material of a wall does not change while the mod runs.
        private static readonly System.Collections.Generic.Dictionary<int, float> Weights =
            new System.Collections.Generic.Dictionary<int, float>();

        internal static Transform Own;

        /// <summary>
        /// Counters for the debug summary; Summary resets them.
        /// </summary>
        private static int s_checked, s_muffled, s_added, s_missingNativeLoopRechecks;
        private static float s_worstOcc;
        private static string s_worst;
        private static readonly System.Collections.Generic.HashSet<string> Described =
            new System.Collections.Generic.HashSet<string>();
        private static readonly AccessTools.FieldRef<ZSFX, float> ZsfxSpread =
            AccessTools.FieldRefAccess<ZSFX, float>("m_baseSpread");

        private static void Postfix(ZSFX __instance, AudioSource ___m_audioSource)
        {
            // A timestamp of 0 marks that timing is off, so no cost is recorded.
            long t = Plugin.DebugLog.Value ? Stopwatch.GetTimestamp() : 0L;
            Run(__instance, ___m_audioSource);
            if (t != 0L) Cost.Add(ref Cost.Sound, t);
        }

        private static void Run(ZSFX sfx, AudioSource src)
        {
            if (!Plugin.Enabled.Value || src == null) return;

            // Cues are left alone here.
            {
                AcousticFilter vf = sfx.GetComponent<AcousticFilter>();
                if (vf != null && vf.Cue) return;
            }

            // Stackify's change is undone before this frame's values are worked out.
            if (Stackify.Active) Stackify.Restore(src);

            if (Plugin.DebugLog.Value) Describe(sfx, src, sfx.GetComponent<AcousticFilter>());

            AcousticFilter prepared = sfx.GetComponent<AcousticFilter>();

            // World-space random ambience is handled as ambience while it is unplaced or
            // the player is enclosed.
            if (prepared != null && prepared.WorldRandomAmbient)
            {
                // An unplaced or enclosed world ambience is only muffled; a stopped source is
                // applied as idle.
                if (src.spatialBlend < 0.5f || Room.Enclosure >= 0.35f) { Ambience.Apply(sfx.gameObject, !src.isPlaying); return; }
            }

            if (src.spatialBlend < 0.5f)
            {
                // Unplaced sounds: ambience is muffled by how enclosed the player is; the
                // rest go on only when PlayerSounds places them.
                if (Ambience.IsAmbient(src)) { Ambience.Apply(sfx.gameObject, !src.isPlaying); return; }
                else if (!PlayerSounds.Place(sfx, src)) return;
            }

            AudioListener listener = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
            if (listener == null) return;

            Vector3 l = listener.transform.position;
            Vector3 source = sfx.transform.position;
            Vector3 to = source - l;
            float dist = to.magnitude;

            // Undo sets its own reverb mix, which the room reverb below overwrites when it is on.
            Mist.Undo(sfx, src, dist);

            // The reverb send grows with distance, the more slowly the more the room absorbs.
            bool rev = Plugin.RoomReverb.Value && !src.bypassReverbZones;
            if (rev)
            {
                // Example: absorption 0.5 gives k 7, so at 7 m the reverb mix is 0.5.
                float k = 2.0f + 10.0f * Room.Absorption;
                src.reverbZoneMix = dist / (dist + k);
            }

            bool hrtf = Plugin.Hrtf.Value;
            // Despite its name, this flag muffles hard further down: gain × 0.45 and low-pass at
            // 400 Hz or below.
            bool indoorOut = Underwater.Muffles(source, sfx.transform);

            bool idle = !src.isPlaying;
            float blocker = float.MaxValue;
            Collider firstBlocker = null;
            if (prepared != null)
            {
                Area.Measure(prepared, sfx.transform);
                prepared.Stereo = src.clip != null && src.clip.channels > 1;
            }
            // The structure the sound belongs to does not block it.
            Own = prepared != null && prepared.ShapeRoot != null ? prepared.ShapeRoot.root : null;
            float occ = 0.0f;
            // Rays are cast only when a sound starts (not yet playing); playing ones are retraced
            // through Batch.
            if (idle && Plugin.Occlusion.Value)
            {
                occ = Blocking(l, source, out blocker, out firstBlocker);
            }
            if (occ >= 0.3f) Bounces.Wake();
            // Own is only meaningful during Blocking, so it is cleared right after.
            Own = null;

            s_checked++;
            if (occ > 0.05f) s_muffled++;

            bool anything = occ > 0.05f || indoorOut || prepared != null || hrtf || AcousticFilter.GlobalActive;
            // An idle sound with nothing to apply gets no filter.
            if (!anything && idle) return;

            if (prepared == null)
            {
                prepared = sfx.gameObject.AddComponent<AcousticFilter>();
                s_added++;
            }
            prepared.Kind = AcousticFilter.Kinds.Sfx;
            prepared.Placed = true;
            bool ambient = prepared.WorldRandomAmbient;
            prepared.NativeReverbLoop = sfx.m_distanceReverb;
            prepared.Physical(Plugin.RealDistance.Value && !prepared.Voice && !ambient);
            Budget.Note(prepared, dist);
            if (Bounces.EchoGain > 0.003f) prepared.EnsureEcho();

            float gain = 1f, cutoff = 22000f;
            if (idle)
            {
                prepared.StartedAt = Time.time;
                prepared.LastOcc = occ;
                // With no wall hit, the blocking distance is taken as halfway to the source.
                prepared.LastBlockDist = blocker < float.MaxValue ? blocker : dist * 0.5f;
                prepared.LastBlocker = firstBlocker;

                Muffle(occ, out gain, out cutoff);
                prepared.Routed = false;
                prepared.RoutePoint = source;
                if (indoorOut) { gain *= 0.45f; cutoff = Mathf.Min(cutoff, 400f); }

                prepared.DistanceGain = prepared.FadeAt(dist);
                prepared.AirCutoff = AcousticFilter.AirAt(dist);
                prepared.Set(gain, cutoff, true);

                // A blocked source gets a trace.
                if (occ >= 0.3f && prepared.Active) Batch.Enqueue(prepared, source, indoorOut, rev);
            }
            else
            {
                // Still playing: the trace follows it.
                if (prepared.Active) Batch.Enqueue(prepared, source, indoorOut, rev);
            }

            if (hrtf)
            {
                prepared.TakePanning(BaseSpreadOf(sfx, src));
                Vector3 sm = source - l;
                prepared.SetDirection(sm.sqrMagnitude > 0.0001f
                    ? listener.transform.InverseTransformDirection(sm.normalized) : Vector3.forward);
            }
            else if (prepared.BaseSpread >= 0f)
            {
                // The game's spread is restored once the HRTF no longer pans the source.
                src.spread = prepared.BaseSpread;
                // -1 marks that no game spread is being held.
                prepared.BaseSpread = -1f;
            }
            prepared.Hrtf = hrtf;

            // A muffled source keeps more of its reverb.
            if (idle && occ > 0.05f && rev)
                src.reverbZoneMix = Mathf.Max(src.reverbZoneMix,
                    Mathf.Min(1.0f, 0.3f + 0.25f * occ));

            if (Plugin.DebugLog.Value && occ > s_worstOcc)
            {
                s_worstOcc = occ;
                s_worst = sfx.name + " " + dist.ToString("F1") + " m, " + occ.ToString("F2")
                    + " walls: gain " + gain.ToString("F2") + ", low-pass " + cutoff.ToString("F0") + " Hz";
            }
        }

        /// Walls between the two points, closest first.
        internal static float Blocking(Vector3 from, Vector3 to, out float first, out Collider firstCollider)
        {
            first = float.MaxValue;
            firstCollider = null;
            Vector3 d = to - from;
            float len = d.magnitude;
            // Points 0.6 m or closer never count walls, since the ray would be 0.1 m or less after
            // the clearance.
            if (len <= 0.6f) return 0.0f;
            // Short of the source by the clearance; triggers are ignored.
            int n = Physics.RaycastNonAlloc(from, d / len, Hits, len - SourceClearance,
                Room.Mask, QueryTriggerInteraction.Ignore);
            float occ = 0.0f;
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].collider == null) continue;
                float w = Counts(Hits[i].collider, to);
                // Zero weight is skipped, so it never becomes the first blocker.
                if (w <= 0.0f) continue;   // the source's own structure
                occ += w;
                if (Hits[i].distance < first)
                {
                    first = Hits[i].distance;
                    firstCollider = Hits[i].collider;
                }
            }
            return occ;
        }

        /// How much a ray's hit blocks for this source. The source's own structure, and a
        /// structure the sound lies inside, count zero.
        internal static float Counts(Collider c, Vector3 to)
        {
            if (Own != null && c.transform.root == Own) return 0.0f;
            // A hit whose bounds exclude the endpoint blocks by its weight.
            Bounds ex = c.bounds;
            // Bounds are grown by 0.3 m so a source resting on a surface counts as touching it.
            ex.Expand(0.3f);
            if (!ex.Contains(to)) return Weight(c);
            if (!Room.Structural(c)) return 0.0f;
            // A non-convex collider never counts as containing the point, so it blocks.
            return Inside(c, to) ? 0.0f : Weight(c);
        }

        /// Whether a point lies inside a convex collider.
        private static bool Inside(Collider c, Vector3 p)
        {
            bool convex = c is BoxCollider || c is SphereCollider || c is CapsuleCollider
                || (c is MeshCollider m && m.convex);
            if (!convex || !c.enabled || !c.gameObject.activeInHierarchy) return false;
            // ClosestPoint returns the point itself when it is inside, so a distance near zero
            // means inside.
            return (c.ClosestPoint(p) - p).sqrMagnitude < 1e-4f;
        }

        private static float Weight(Collider c)
        {
            int id = c.GetInstanceID();
            float w;
            if (Weights.TryGetValue(id, out w)) return w;
            // Past 8192 entries the cache is dropped whole.
            if (Weights.Count > 8192) Weights.Clear();
            WearNTear wnt = c.GetComponentInParent<WearNTear>();
            if (wnt != null && Room.Structural(c))
            {
                switch (wnt.m_materialType)
                {
                    case WearNTear.MaterialType.Marble: w = 1.4f; break;
                    case WearNTear.MaterialType.Stone:
                    case WearNTear.MaterialType.Ashstone: w = 1.25f; break;
                    case WearNTear.MaterialType.Iron: w = 1.35f; break;
                    case WearNTear.MaterialType.Ancient: w = 1.1f; break;
                    case WearNTear.MaterialType.HardWood:
                    case (WearNTear.MaterialType)8: w = 1.1f; break;
                    default: w = 1.0f; break;
                }
            }
            else if (wnt != null)
            {
                // A piece that is not structure (furniture and the like) barely blocks.
                w = 0.25f;
            }
            else if (Room.IsTree(c))
            {
                w = 0.1f;   // trees let sound around them
            }
            else
            {
                // Terrain and static_solid block fully; other colliders count 0.3.
                w = c.GetComponentInParent<Heightmap>() != null
                    || c.gameObject.layer == LayerMask.NameToLayer("static_solid") ? 1.0f : 0.3f;
            }
            Weights[id] = w;
            return w;
        }

        /// Log line for a sound prepared the first time it is seen.
        private static void Describe(ZSFX z, AudioSource src, AcousticFilter f)
        {
            string name = z.name.Replace("(Clone)", "");
            // Each name is logged once; after 2000 names no more are logged.
            if (Described.Count > 2000 || !Described.Add(name)) return;
            if (f != null) Area.Measure(f, z.transform);   // so the description carries the shape
            string role = src.spatialBlend < 0.5f ? (Ambience.IsAmbient(src) ? "ambience (muffled by how enclosed you are)" : "unplaced, left as the game plays it") : "placed";
            string shape = f != null && f.AreaRadius > 0f
                ? ", shape " + (2f * f.AreaRadius).ToString("F1") + " m wide" : "";
            Plugin.Log.LogInfo("[acoustics] sound " + name + ": " + role
                + "; blend " + src.spatialBlend.ToString("F2")
                + ", " + (src.outputAudioMixerGroup != null ? src.outputAudioMixerGroup.name : "no mixer group")
                + ", " + src.rolloffMode.ToString() + " " + src.minDistance.ToString("F0") + "-"
                + src.maxDistance.ToString("F0") + " m, spread " + src.spread.ToString("F0")
                + ", volume " + src.volume.ToString("F2") + shape);
        }

        /// Gain and low-pass cut-off for a given number of walls, log-interpolated.
        internal static void Muffle(float occ, out float gain, out float cutoff)
        {
            float strength = Plugin.Occlusion.Value
                ? Mathf.Clamp(Plugin.OcclusionStrength.Value, 0.0f, 1.5f) : 0.0f;
            // Example: occ 1.5 gives i 1, f 0.5, gain 0.5 and cutoff about 1095 Hz at strength 1.
            float x = Mathf.Clamp(occ, 0.0f, Gain.Length - 1);
            // The index stops one short of the end, so occ 3 or more gives f 1 on the last pair.
            int i = Mathf.Min((int)x, Gain.Length - 2);
            float f = x - i;
            float g = Mathf.Lerp(Gain[i], Gain[i + 1], f);
            float c = Mathf.Lerp(Mathf.Log(Cutoff[i]), Mathf.Log(Cutoff[i + 1]), f);
            // Strength above 1 pushes past the table, so the result is clamped: gain 0.05 to 1,
            // cutoff 200 to 22000 Hz.
            gain = Mathf.Clamp(Mathf.LerpUnclamped(1.0f, g, strength), 0.05f, 1.0f);
            cutoff = Mathf.Clamp(Mathf.Exp(Mathf.LerpUnclamped(Mathf.Log(22000f), c, strength)), 200.0f, 22000f);
        }

        /// Voices: their panning and budget, and a trace for the placed ones.
        internal static void Voices(Vector3 listener)
        {
            foreach (AcousticFilter f in AcousticFilter.Live)
            {
                if (f == null || !f.Voice || f.Source == null) continue;
                bool placed = f.Source.spatialBlend >= 0.5f;
                // Non-short-circuit &, but both sides are plain bools so the result is the same.
                bool hrtf = Plugin.Hrtf.Value & placed;
                f.Kind = AcousticFilter.Kinds.Voice;
                if (hrtf != f.Hrtf)
                {
                    f.Hrtf = hrtf;
                    // A spread already held is reused, so the HRTF's own spread is never taken as
                    // the game's.
                    if (hrtf) f.TakePanning(f.BaseSpread >= 0f ? f.BaseSpread : f.Source.spread);
                    else if (f.BaseSpread >= 0f) f.Source.spread = f.BaseSpread;
                }
                f.Placed = placed;
                Budget.Note(f, (f.transform.position - listener).magnitude);
                // An unplaced voice gets its filter pinned open.
                if (!placed) { f.Set(1f, 22000f, false); f.AirCutoff = 22000f; continue; }
                if (Bounces.EchoGain > 0.003f) f.EnsureEcho();
                Batch.Enqueue(f, f.transform.position,
                    Underwater.Muffles(f.transform.position, f.transform), false);
            }
        }

        /// The spread the game was playing this source at: read from the ZSFX when its
        /// randomised base spread is there, otherwise what the source already carries.
        private static float BaseSpreadOf(ZSFX z, AudioSource src)
        {
            // Any failure reading the field falls back to the source's current spread.
            try { return ZsfxSpread(z); } catch { return src.spread; }
        }

        /// The late pass: playing placed sounds that are not voices, cues, ocean or
        /// ambience are measured again.
        internal static void Recheck(Vector3 listener)
        {
            bool occ = Plugin.Occlusion.Value;
            bool hrtf = Plugin.Hrtf.Value;
            float now = Time.time;
            foreach (AcousticFilter f in AcousticFilter.Live)
            {
                if (f == null || f.Source == null || f.Voice || f.Cue
                    || f.Kind == AcousticFilter.Kinds.Ocean
                    || f.Kind == AcousticFilter.Kinds.Ambient) continue;
                AudioSource src = f.Source;
                if (!src.isPlaying || src.spatialBlend < 0.5f) continue;

                if (f.Kind == AcousticFilter.Kinds.Other && hrtf && !f.Hrtf)
                {
                    f.TakePanning(src.spread);
                    f.Hrtf = true;
                }

                Area.Measure(f, f.transform);   // shape first, so the budget knows what is near
                f.Placed = true;
                f.Physical(Plugin.RealDistance.Value && !f.WorldRandomAmbient);
                Budget.Note(f, (f.transform.position - listener).magnitude);
                // Only a source whose trace is active is measured.
                if (!f.Active) continue;

                if (Bounces.EchoGain > 0.003f) f.EnsureEcho();

                // A starting sfx is skipped for 0.4 s, and so is a looping sfx that keeps the
                // game's distance reverb.
                if (occ
                    && (f.Kind != AcousticFilter.Kinds.Sfx
                        || (now - f.StartedAt >= 0.4f
                            && (!src.loop || !f.NativeReverbLoop))))
                {
                    if (f.Kind == AcousticFilter.Kinds.Sfx && src.loop && !f.NativeReverbLoop)
                        s_missingNativeLoopRechecks++;
                    Vector3 p = f.transform.position;
                    Batch.Enqueue(f, p, Underwater.Muffles(p, f.transform),
                        Plugin.RoomReverb.Value && !src.bypassReverbZones);
                }
            }
        }

        internal static string Summary()
        {
            string summary = "sounds checked " + s_checked
                + ", muffled " + s_muffled
                + (s_worst != null ? " (most: " + s_worst + ")" : "")
                + ", filters added late " + s_added
                + ", non-native-reverb loop rechecks " + s_missingNativeLoopRechecks
                + "; " + AudioProvenance.Summary()
                + "; " + AcousticFilter.Format();
            // Counters start again for the next summary.
            s_checked = s_muffled = s_added = s_missingNativeLoopRechecks = 0;
            s_worstOcc = 0.0f;
            s_worst = null;
            return summary;
        }
    }
}
