using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // Decides, once when a sound starts, how much of the world is between you and
    // it, and dulls it accordingly. Soft things - furniture, clutter, foliage -
    // are worth little, stone and terrain full value, and a wall counts once no
    // matter how many of its parts a ray crosses.
    [HarmonyPatch(typeof(ZSFX), "UpdateReverb")]
    internal static class Occlusion
    {
        // How many hits one ray records.
        internal const int MaxHits = 16;

        // The least gain a dulled sound keeps, and the occlusion below which a
        // sound counts as clear.
        internal const float SourceClearance = 0.05f;

        // How far apart the two directions' probes are allowed to start.
        internal const float Twin = 0.08f;

        private static int s_checked, s_muffled, s_added;

        // The debug line's own work, and its own readings.
        private static int s_loopChecks;
        private static int s_openProxyHits;
        private static int s_saturatedRayBuffers;
        private static float s_worstOcc;
        private static string s_worst;
        private static bool s_resume;
        private static float s_resumeOcc;
        private static float s_resumeGain;
        private static float s_resumeCutoff;
        private static float s_resumeCoverage;
        private static bool s_resumeHasSpectrum;
        private static Block s_resumeBlock;

        internal const float CallHeight = 1f;
        internal const float CallStep = 4f;
        internal const float NotOver = 10f;
        // Hits on walls closer together than this along a ray are one wall.
        internal const float SameWall = 0.6f;
        internal const float WallCut = 551.7f;

        internal struct Block
        {
            internal float Soft;        // weight of the soft things in the way
            internal float Through;     // transmission of the hard things in the way
            internal int Walls;         // how many distinct hard things were in the way
            internal float LastWall;    // where the previous one was, to merge a single wall
            internal float ThroughHigh; // how far those things let the sound's bright part through
            internal bool Terrain;      // whether the ground is one of them - the ridge route uses it
            // A bend round an obstacle; 1 is no bend.
            internal float BendGain;
            internal float BendHigh;
            // The first wall a ray went through going out.
            internal bool HasWall;
            internal Vector3 NearAt, NearN;
            // The last one - usually the other side of the same wall.
            internal Vector3 FarAt, FarN;
            internal Solids.Info FirstBox;
            internal float NearGain, FarGain; // what the first and last wall let through
            /// <summary>
            /// Through, ThroughHigh and the bends start at 1 because each later layer multiplies
            /// into them.
            /// </summary>
            internal static Block Clear { get { return new Block { Through = 1f, ThroughHigh = 1f, BendGain = 1f, BendHigh = 1f, LastWall = -10f }; } }
        }

        // How much each step of soft occlusion leaves of the sound's level, and
        // where it cuts the highs; values in between are interpolated.
        private static readonly float[] Gain = { 1f, 0.6f, 0.4f, 0.28f };
        /// <summary>
        /// Muffle interpolates these cutoffs in log space.
        /// </summary>
        private static readonly float[] Cutoff = { 22000f, 1500f, 800f, 500f };

        static int s_groups;
        internal static void Resume(ZSFX z, AudioSource src, float occ, Block block)
        {
            s_resume = true;
            s_resumeHasSpectrum = false;
            s_resumeOcc = occ;
            s_resumeBlock = block;
            // The flag is cleared in finally so a throwing Run cannot leave it set. While it is
            // set, the next ordinary start would skip both the hold and the measurement and reuse
            // the stored occlusion and block.
            try { Run(z, src); }
            finally { s_resume = false; s_resumeHasSpectrum = false; }
        }

        // The same, with a measured gain, cutoff and coverage supplied.
        internal static void Resume(ZSFX z, AudioSource src, float occ, Block block,
            float gain, float cutoff, float coverage)
        {
            s_resume = true;
            s_resumeHasSpectrum = true;
            s_resumeOcc = occ;
            s_resumeBlock = block;
            s_resumeGain = gain;
            s_resumeCutoff = cutoff;
            s_resumeCoverage = coverage;
            try { Run(z, src); }
            finally { s_resume = false; s_resumeHasSpectrum = false; }
        }
        static void Postfix(ZSFX __instance, AudioSource ___m_audioSource)
        {
            // Timing runs only with the debug log on; a t0 of 0 means no timing.
            long t0 = Plugin.DebugLog.Value ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            Run(__instance, ___m_audioSource);
            if (t0 != 0) Cost.Add(ref Cost.Sound, t0);
        }
        private static void Run(ZSFX sfx, AudioSource src)
        {
            if (!Plugin.Enabled.Value || src == null) return;
            // A cue carries its own route.
            var claim = sfx.GetComponent<AcousticFilter>();
            if (claim != null && claim.Cue) return;
            if (Stackify.Active) Stackify.Restore(src);

            if (Plugin.DebugLog.Value) Describe(sfx, src, claim);

            // Unplaced world ambience is dulled by how enclosed the listener is.
            if (claim != null && claim.WorldRandomAmbient && src.spatialBlend < 0.5f)
            {
                Ambience.Apply(sfx.gameObject, !src.isPlaying);
                return;
            }
            if (claim != null && claim.WorldRandomAmbient) Ambience.Forget(claim);
            bool freeRunningWorldNoise = claim != null && claim.WorldRandomAmbient &&
                Plugin.Placement.Value && !src.isPlaying;
            // A placed world ambience that is not yet playing is held for later, unless this call
            // is its resume.
            if (freeRunningWorldNoise && !s_resume)
            {
                Starts.HoldAir(sfx, src);
                return;
            }

            if (src.spatialBlend < 0.5f)
            {
                if (Ambience.IsAmbient(src))
                {
                    Ambience.Apply(sfx.gameObject, !src.isPlaying);
                    return;
                }
                // An unplaced sound that is not ambience goes on only if PlayerSounds.Place
                // accepts it. Otherwise the game plays it unchanged.
                if (!PlayerSounds.Place(sfx, src)) return;
            }
            var listener = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
            if (listener == null) return;

            Vector3 lp = listener.transform.position;
            Vector3 sp = sfx.transform.position;
            Vector3 delta = sp - lp;
            float dist = delta.magnitude;

            Mist.Undo(sfx, src, dist);

            bool useRoom = Plugin.RoomReverb.Value && !src.bypassReverbZones;
            bool hrtf = Plugin.Hrtf.Value;
            bool underwater = Underwater.Muffles(sp, sfx.transform);
            float submerged = Underwater.SubmergedAmount(sp);

            // A sound's occlusion and its interaction are facts about where it was
            // made, so they are reset when it starts.
            bool first = !src.isPlaying;
            // A source not yet playing counts as a new start. Sounds already playing are handled
            // by Recheck and WatchLoop.
            if (first && claim != null)
            {
                claim.Interacted = claim.MadeByYou;
                if (!claim.Interacted && Interaction.From(sfx.transform, claim))
                {
                    claim.Interacted = true;
                    claim.Touch = Interaction.Last;
                }
                // Analytic state is wiped at every start so nothing from a previous play of this
                // component carries over.
                claim.AreaKnown = false;
                claim.AnalyticActive = false;
                claim.AnalyticPoseValid = false;
                claim.AnalyticHasPortal = false;
                claim.AnalyticWall = null;
                claim.AnalyticIndirectGain = 0f;
            }

            // How wide this sound really is - read from its model.
            if (claim != null)
            {
                Area.Measure(claim, sfx.transform);
                claim.Stereo = src.clip != null && src.clip.channels > 1;
            }

            // The emitter's own structure, handed to the path test below: hits on
            // it are skipped before they are counted.
            Own = claim != null && claim.ShapeRoot != null ? claim.ShapeRoot.root : null;
            var block = Block.Clear;
            float occ = 0f;
            if (s_resume) { occ = s_resumeOcc; block = s_resumeBlock; }
            else if (first && Plugin.Occlusion.Value && !Mine(sfx.transform, claim))
            {
                // Measured later; the sound is held until then, from where it
                // was touched if that is known.
                Own = null;
                Vector3 mouth = default;
                // The touched position is used only when the sound counts as interacted and its
                // Touch still reads a position.
                bool fromMouth = claim != null && claim.Interacted && claim.Touch.Now(out mouth);
                Starts.Hold(sfx, src, fromMouth ? mouth : sp, fromMouth);
                return;
            }
            // Own is static and read by Counts for every ray. Clearing it here, before any later
            // measurement, keeps a different sound's rays from skipping this emitter's model.
            Own = null;

            s_checked++;
            if (occ > SourceClearance) s_muffled++;
            // Nothing in the way, nothing under water and nothing assigned to this
            // new sound: nothing to change.
            if (occ <= SourceClearance && !underwater && claim == null && !hrtf && !AcousticFilter.GlobalActive && first) return;

            // Any sound that reaches this point without a filter gets one, and s_added counts it
            // for the debug line.
            if (claim == null)
            {
                claim = sfx.gameObject.AddComponent<AcousticFilter>();
                s_added++;
            }

            claim.Kind = AcousticFilter.Kinds.Sfx;
            claim.Placed = true;
            claim.InWaterAmount = submerged;

            bool worldRandom = claim.WorldRandomAmbient;
            claim.NativeReverbLoop = sfx.m_distanceReverb;

            // Real distance is never used for voices or world ambience.
            claim.Physical(Plugin.RealDistance.Value && !claim.Voice && !worldRandom, false);

            Budget.Note(claim, dist);

            float gain = 1f;
            float cutoff = 22000f;
            if (first)
            {
                // Measured once, at the start.
                claim.StartedAt = Time.time;
                claim.OwnStep = s_myStep;
                claim.LastOcc = occ;
                // Coverage is 1 when anything at all was recorded in the way and 0 otherwise,
                // unless a measured coverage came with the resume. The path label follows from it.
                claim.LastCoverage = s_resumeHasSpectrum ? s_resumeCoverage :
                    (block.Walls > 0 || block.Terrain || block.Soft > 0f ? 1f : 0f);
                claim.AcousticPath = claim.LastCoverage <= 0f ? "start/clear" :
                    (claim.LastCoverage < 1f ? "start/partial" : "start/through");
                claim.AcousticRouteCount = 0;
                claim.AcousticResolvedAt = Time.time;
                // This is the world generation at measurement time, compared later against the
                // change ledger.
                claim.AcousticGeneration = WorldGen;
                claim.Walls = Corners.From(block);
                if (s_resumeHasSpectrum)
                {
                    gain = s_resumeGain;
                    cutoff = s_resumeCutoff;
                }
                else Wall(block, out gain, out cutoff);
                claim.Routed = false;
                claim.RouteSpread = 0f;
                claim.RoutePoint = sp;

                claim.UnderAmount = Underwater.SourceAmount(sp, sfx.transform);
                // Underwater dulling is applied on top of the wall result.
                Underwater.Apply(ref gain, ref cutoff, claim.UnderAmount);
                claim.DistanceGain = claim.PastRange(dist);
                claim.SetAir(dist);
                claim.Set(gain, cutoff, true);
                // At the start only sounds near a wall are queued; the others wait for Recheck.
                if (claim.Active && claim.Walls.Near) Batch.Enqueue(claim, sp, underwater, useRoom);
            }
            else if (claim.Active && !claim.WatchLoop) Batch.Enqueue(claim, sp, underwater, useRoom);

            if (hrtf)
            {
                claim.TakePanning(BaseSpreadOf(sfx, src));
                // The listener's parent when it has one.
                Transform ear = listener.transform.parent != null ? listener.transform.parent : listener.transform;
                Vector3 dir = sp - ear.position;
                // Within 1 cm of the ear the direction falls back to forward instead of
                // normalizing a near-zero vector.
                claim.SetDirection(dir.sqrMagnitude > 1e-4f ? ear.InverseTransformDirection(dir.normalized) : Vector3.forward);
            }
            else if (claim.BaseSpread >= 0f)
            {
                // Only our own change is undone.
                src.spread = claim.BaseSpread;
                // -1 marks that no spread of ours is left to undo.
                claim.BaseSpread = -1f;
            }
            claim.Hrtf = hrtf;

            // A new sound's send follows its just-computed gain; later calls use the filter's
            // target gain.
            if (useRoom) Send(claim, ReverbSend(dist, first ? gain : claim.TargetGain));

            if (Plugin.DebugLog.Value && occ > s_worstOcc)
            {
                s_worstOcc = occ;
                s_worst = sfx.name + " " + dist.ToString("F1") + " m, " + occ.ToString("F2") + " walls: gain " +
                    gain.ToString("F2") + ", low-pass " + cutoff.ToString("F0") + " Hz";
            }
        }

        internal static void Send(AcousticFilter f, float send)
        {
            var a = f.Source;
            if (a == null) return;
            // A negative OwnReverbMix means the source's own mix has not been saved yet. It is
            // saved once, before the first change, so later sends cannot overwrite it with our own
            // value.
            if (f.OwnReverbMix < 0f) f.OwnReverbMix = a.reverbZoneMix;
            a.reverbZoneMix = send;
        }

        // How much of a sound at this distance and transmission reaches the
        // reverb zone: half at the room's critical distance.
        internal static float ReverbSend(float dist, float through)
        {
            // At a distance equal to Room.Critical with full transmission the send is 0.5. At
            // three times that distance it is 0.75, and at zero distance it is 0.
            return dist / (dist + Room.Critical) * Mathf.Clamp01(through);
        }

        // Two short offsets across the line from a to b, for the twin probes.
        internal static void Lines(Vector3 a, Vector3 b, out Vector3 side, out Vector3 up)
        {
            Vector3 axis = b - a;
            // Side is perpendicular to both world up and the line. For a vertical line that cross
            // product vanishes, so world right is used instead. If a equals b, both offsets are
            // zero.
            side = Vector3.Cross(Vector3.up, axis);
            if (side.sqrMagnitude < 1e-8f) side = Vector3.Cross(Vector3.right, axis);
            side = side.normalized;
            up = Vector3.Cross(axis, side).normalized;
            // Both offsets end up 0.08 m long (Twin).
            side *= Twin;
            up *= Twin;
        }

        // Whether a ridge is being rounded, and where; hits near it are skipped.
        internal static bool Round;
        internal static Vector3 RoundAt;
        // If this emitter is its own model, that model's root.
        internal static Transform Own;

        // Sorts a ray's hits by distance and adds up what they cost.
        internal static float Along(RaycastHit[] hits, int n, Vector3 from, Vector3 to, ref Block b, bool full)
        {
            // The hits arrive in no set order, so they are sorted by distance first, over the
            // first n only. Layer merges a wall into the previous counted wall by distance, and
            // the near and far wall fields assume nearest-first order.
            for (int i = 1; i < n; i++)
            {
                var h = hits[i]; int j = i - 1;
                while (j >= 0 && hits[j].distance > h.distance) { hits[j + 1] = hits[j]; j--; }
                hits[j + 1] = h;
            }
            // The value -10 puts the previous wall far behind the ray's start. Any first wall at 0
            // m or more is then at least 10 m past it and is never merged.
            b.LastWall = -10f;
            float total = 0f;
            // Groups belong to a single ray; the next call reuses the arrays.
            s_groups = 0;
            for (int i = 0; i < n; i++)
            {
                // 0.36 is 0.6 squared, so hits within 0.6 m of the rounded ridge are skipped.
                if (Round && (hits[i].point - RoundAt).sqrMagnitude < 0.36f) continue;

                var s = Solids.Of(hits[i]);
                float w = s != null ? Counts(s, to) : 0f;
                if (w <= 0f) continue;
                if (!s.Wall && !s.Ground) { Group(s, w); continue; }
                if (!Layer(s, w, from, to, hits[i].distance, ref b)) continue;
                if (s.Wall)
                {
                    // FirstBox keeps a box-shaped wall only while it is the one wall counted in
                    // this Block. The second counted wall sets it back to null.
                    b.FirstBox = b.Walls == 1 && s.C is BoxCollider ? s : null;
                }
                // A composite open facade is not a wall pair.
                if (s.Wall && !s.AcousticProxy)
                {
                    // Because the hits are sorted, Near takes the closest wall. Far is overwritten
                    // by each later wall and ends at the farthest.
                    if (!b.HasWall) { b.HasWall = true; b.NearAt = hits[i].point; b.NearN = hits[i].normal; b.NearGain = s.First; }
                    b.FarAt = hits[i].point; b.FarN = hits[i].normal; b.FarGain = s.First;
                }
                total += w;
            }
            // Each grouped object is either rounded or counted as soft.
            for (int i = 0; i < s_groups; i++)
            {
                float bend, high;
                // A grouped object's weight is added to total whether it is rounded or soft. Only
                // where its cost goes differs.
                if (Diffraction.RoundObstacle(GroupBox[i], from, to, out bend, out high))
                {
                    b.BendGain *= bend;
                    b.BendHigh *= SpectralPaths.Response(high);
                }
                else b.Soft += GroupW[i];
                total += GroupW[i];
            }
            if (full && Plugin.DebugLog.Value) s_saturatedRayBuffers++;
            return total;
        }

        // What one hit counts for: nothing if it is the emitter's own structure,
        // or if the listener is inside it.
        internal static float Counts(Solids.Info s, Vector3 to)
        {
            if (s.AcousticProxy && Plugin.DebugLog.Value) s_openProxyHits++;
            if (Own != null && s.Root == Own) return 0f;
            Bounds box = Solids.BoxOf(s);
            // The 0.3 m margin lets a listener standing just outside a surface count as inside its
            // box.
            box.Expand(0.3f);
            if (!box.Contains(to)) return s.Weight;
            // Inside a non-structural object's box, the hit always counts nothing. A structural
            // one counts nothing only when the listener is really inside its collider.
            if (!s.Structural) return 0f;
            return Inside(s.C, to) ? 0f : s.Weight;
        }

        // Whether p is within an enabled, active, solid-shaped collider.
        private static bool Inside(Collider c, Vector3 p)
        {
            if (c == null) return false;
            // ClosestPoint returns the point itself for a point inside these shapes, so a distance
            // under 1 cm means inside. Any other collider type always answers false.
            bool solid = c is BoxCollider || c is SphereCollider || c is CapsuleCollider ||
                (c is MeshCollider mesh && mesh.convex);
            if (!solid || !c.enabled || !c.gameObject.activeInHierarchy) return false;
            return (c.ClosestPoint(p) - p).sqrMagnitude < 1e-4f;
        }

        // What a hit weighs, by what was hit.
        internal static void Classify(Solids.Info s, WearNTear part, int layer)
        {
            if (part != null && s.Structural) s.Weight = 1f; // a wall or roof
            else if (part != null) s.Weight = 0.25f; // furniture and clutter
            else if (s.Tree) s.Weight = 0.1f;
            // The ground, or static solid scenery.
            else if (s.Ground || layer == Solids.StaticSolid) s.Weight = 1f;
            else s.Weight = 0.3f;
            // Loss runs after the weight is set, and only structural pieces become walls.
            Loss(s, part);
        }

        // Described once per name.
        private static readonly HashSet<string> Described = new HashSet<string>();

        private static void Describe(ZSFX z, AudioSource src, AcousticFilter f)
        {
            string name = z.name.Replace("(Clone)", "");
            // "(Clone)" is stripped so instances share one entry. Past 2000 names nothing more is
            // described, which bounds the set.
            if (Described.Count > 2000 || !Described.Add(name)) return;
            if (f != null) Area.Measure(f, z.transform);
            string routing = src.spatialBlend < 0.5f ?
                (Ambience.IsAmbient(src) ? "ambience (muffled by how enclosed you are)" : "unplaced, left as the game plays it") :
                "placed";
            string kind = f == null ? "untracked point" :
                f.LocalizedEvent ? "localized point" : f.WeaponSource ? "visual weapon" :
                f.FireLoop ? "fire/flame" :
                f.AreaRadius > 0f ? "volume" : "point";
            string emitterModel = f != null && f.ShapeRoot != null ? f.ShapeRoot.name : "none";
            string area = f != null && f.AreaRadius > 0f ?
                ", shape " + (2f * f.AreaRadius).ToString("F1") + " m wide" : "";
            Plugin.Log.LogInfo("[acoustics] sound " + name + ": " + routing +
                "; emission " + kind + ", owner " + emitterModel +
                "; blend " + src.spatialBlend.ToString("F2") +
                ", " + (src.outputAudioMixerGroup != null ? src.outputAudioMixerGroup.name : "no mixer group") +
                ", " + src.rolloffMode + " " + src.minDistance.ToString("F0") + "-" + src.maxDistance.ToString("F0") +
                " m, spread " + src.spread.ToString("F0") + ", volume " + src.volume.ToString("F2") + area);
        }

        // What a piece of structure of this material lets through, in the low
        // and mid bands.
        internal static void TransmissionEnergy(WearNTear.MaterialType material, out float low, out float mid)
        {
            switch (material)
            {
                case WearNTear.MaterialType.Stone:
                case WearNTear.MaterialType.Marble:
                case WearNTear.MaterialType.Ashstone:
                    low = 0.015f; mid = 0.002f; return;
                case WearNTear.MaterialType.Iron:
                    low = 0.2f; mid = 0.025f; return;
                case WearNTear.MaterialType.Grausten:
                    low = 0.06f; mid = 0.044f; return;
                case WearNTear.MaterialType.Wood:
                case WearNTear.MaterialType.HardWood:
                case WearNTear.MaterialType.Ancient:
                case WearNTear.MaterialType.Flametal:
                    low = 0.07f; mid = 0.014f; return;
                default:
                    low = 0.1f; mid = 0.05f; return;
            }
        }
        private static void Loss(Solids.Info s, WearNTear part)
        {
            if (part == null || !s.Structural) return;
            TransmissionEnergy(part.m_materialType, out var low, out var mid);

            // An open facade lets its open fraction through untouched.
            if (s.AcousticProxy)
            {
                float open = Mathf.Clamp01(s.OpenFraction);
                // The open fraction passes unchanged and the rest passes at the material's rate.
                // Half open over stone gives 0.5 + 0.5 × 0.015 = 0.5075 in the low band.
                low = open + (1f - open) * low;
                mid = open + (1f - open) * mid;
            }

            // Decode turns the two band energies into the per-wall gain and cutoff that Layer
            // multiplies in.
            SpectralPaths.Decode(low, mid, out s.First, out s.Cut);
            s.Wall = true;
        }

        // Records one wall or the ground on a ray. Hits close together on walls
        // collapse to one wall, and the ground counts once.
        internal static bool Layer(Solids.Info s, float w, Vector3 from, Vector3 to, float at, ref Block b)
        {
            if (s.Wall)
            {
                // The gap is measured from the last counted wall, not the last hit. Walls at 2.0,
                // 2.4 and 2.8 m count as two: 2.4 merges into 2.0, and 2.8 is 0.8 m past it.
                if (at - b.LastWall < SameWall) return false;
                b.LastWall = at;
                b.Walls += 1;
                b.Through *= s.First;
                b.ThroughHigh *= SpectralPaths.Response(s.Cut);
            }
            else if (s.Ground && !b.Terrain)
            {
                // Along never resets Terrain, so the ground adds its weight to Soft once per
                // Block, however many rays or hits cross it.
                b.Terrain = true;
                b.Soft += w;
            }
            return true;
        }

        /// <summary>
        /// These three arrays are 16 long and Group stops at MaxHits, so MaxHits must stay at or
        /// below 16.
        /// </summary>
        private static readonly Transform[] GroupRoot = new Transform[16];
        private static readonly Bounds[] GroupBox = new Bounds[16];
        private static readonly float[] GroupW = new float[16];

        // Merges one object's separately-colliding parts into one box, counted
        // once at its heaviest part's weight. Past MaxHits objects, more are
        // not recorded.
        private static void Group(Solids.Info s, float w)
        {
            Bounds bb = Solids.BoxOf(s);
            for (int i = 0; i < s_groups; i++)
            {
                // A later part with the same root widens the box and keeps the larger weight.
                // Parts weighing 0.25 and 0.3 give one object of 0.3.
                if (GroupRoot[i] == s.Root) { GroupBox[i].Encapsulate(bb); GroupW[i] = Mathf.Max(GroupW[i], w); return; }
            }
            if (s_groups >= MaxHits) return;
            GroupRoot[s_groups] = s.Root; GroupBox[s_groups] = bb; GroupW[s_groups] = w; s_groups++;
        }

        // When the ground is in the way, the sound is bent over the highest
        // crest along the line instead of counting the ground as a soft layer.
        internal static void Ridge(Vector3 from, Vector3 to, ref Block b)
        {
            if (!b.Terrain) return;
            float longest = 0f;
            Vector3 crest = default(Vector3);
            // This samples the 15 interior points at sixteenths of the way and skips both ends.
            // Only points where the terrain rises above the line are candidates. The crest is the
            // candidate that gives the longest path over its top.
            for (int i = 1; i < 16; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / 16f);
                float height;
                try
                {
                    if (!Heightmap.GetHeight(p, out height) || height <= p.y) continue;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // A point off the heightmap abandons the ridge and leaves the Block as it was.
                    return;
                }
                Vector3 top = new Vector3(p.x, height, p.z);
                float around = (top - from).magnitude + (to - top).magnitude;
                if (around > longest) { longest = around; crest = top; }
            }
            if (longest <= 0f) return;
            // The ground entered Soft in Layer as one layer of weight 1. It is taken back out
            // here, never below zero, because the bend now stands for it.
            b.Soft = Mathf.Max(0f, b.Soft - 1f);
            float bend, high;
            Diffraction.Round(from, crest, to, out bend, out high);
            b.BendGain *= bend;
            b.BendHigh *= SpectralPaths.Response(high);
        }

        // Turns what was in the way into a gain and a low-pass cutoff.
        internal static void Wall(in Block b, out float gain, out float cutoff)
        {
            Muffle(b.Soft, out gain, out cutoff);
            float strength = AcousticMath.OcclusionStrength;
            // With no hard transmission loss and no bend, the soft result stands as it is.
            if (strength <= 0f || (b.Through >= 1f && b.BendGain >= 1f)) return;
            // The work is done in energy, the square of gain, so factors multiply. A Through of
            // 0.1 at strength 1 leaves 0.01 of the energy.
            float energy = gain * gain;
            float high = SpectralPaths.HighEnergy(gain, cutoff);
            if (b.Through < 1f)
            {
                // Strength acts as an exponent: at strength 0.5, a Through of 0.04 becomes 0.2.
                float through = Mathf.Pow(b.Through, strength);
                float throughEnergy = through * through;
                energy *= throughEnergy;
                high *= throughEnergy * Mathf.Pow(b.ThroughHigh, strength);
            }
            if (b.BendGain < 1f)
            {
                float bend = Mathf.Pow(b.BendGain, strength);
                float bendEnergy = bend * bend;
                energy *= bendEnergy;
                high *= bendEnergy * Mathf.Pow(b.BendHigh, strength);
            }
            SpectralPaths.Decode(energy, high, out gain, out cutoff);
        }

        // Reads the Gain and Cutoff tables at a soft occlusion, scaled by the
        // configured strength.
        internal static void Muffle(float occ, out float gain, out float cutoff)
        {
            float strength = AcousticMath.OcclusionStrength;
            // For example, occ 1.5 gives row 1 and t 0.5. The gain is 0.5, and the cutoff is about
            // 1095 Hz, the geometric mean of 1500 and 800, because cutoffs are mixed in log space.
            // An occ of 3 or more takes the last entries.
            float at = Mathf.Clamp(occ, 0f, Gain.Length - 1);
            // Min keeps row + 1 inside the table when occ is at the top.
            int row = Mathf.Min((int)at, Gain.Length - 2);
            float t = at - row;
            float g = Mathf.Lerp(Gain[row], Gain[row + 1], t);
            float logCut = Mathf.Lerp(Mathf.Log(Cutoff[row]), Mathf.Log(Cutoff[row + 1]), t);
            // Strength 0 gives a gain of 1 and 22000 Hz; strength 1 gives the table values.
            // LerpUnclamped lets strengths above 1 overshoot, and the clamps hold the gain to
            // 0.05-1 and the cutoff to 200 Hz-22 kHz.
            gain = Mathf.Clamp(Mathf.LerpUnclamped(1f, g, strength), 0.05f, 1f);
            cutoff = Mathf.Clamp(Mathf.Exp(Mathf.LerpUnclamped(Mathf.Log(22000f), logCut, strength)), 200f, 22000f);
        }

        // Re-applies voice chat settings to every live voice and queues the
        // placed ones for measuring.
        internal static void Voices(Vector3 listener)
        {
            foreach (var f in AcousticFilter.Live)
            {
                if (f == null || !f.Voice || f.Source == null) continue;
                if (!Plugin.VoiceChatOn.Value)
                {
                    f.Hrtf = false;
                    f.Placed = false;
                    f.Set(1f, 22000f, false);
                    f.ClearAir();
                    continue;
                }
                bool placed = f.Source.spatialBlend >= 0.5f;
                bool hrtf = Plugin.Hrtf.Value && placed;
                f.Kind = AcousticFilter.Kinds.Voice;
                if (hrtf != f.Hrtf)
                {
                    f.Hrtf = hrtf;
                    // The saved base spread is preferred so panning is never taken from a spread
                    // we already changed.
                    if (hrtf) f.TakePanning(f.BaseSpread >= 0f ? f.BaseSpread : f.Source.spread);
                    else if (f.BaseSpread >= 0f) f.Source.spread = f.BaseSpread;
                }
                f.Placed = placed;
                Budget.Note(f, (f.transform.position - listener).magnitude);
                if (!placed)
                {
                    f.Set(1f, 22000f, false);
                    f.ClearAir();
                }
                else
                {
                    Vector3 p = f.transform.position;
                    f.InWaterAmount = Underwater.SubmergedAmount(p);
                    // Voices are queued without room reverb.
                    Batch.Enqueue(f, p, Underwater.Muffles(p, f.transform), false);
                }
            }
        }

        private static readonly AccessTools.FieldRef<ZSFX, float> ZsfxSpread = AccessTools.FieldRefAccess<ZSFX, float>("m_baseSpread");

        // The game's own spread for this sound, or the source's if unreadable.
        private static float BaseSpreadOf(ZSFX z, AudioSource src)
        {
            // The field is read by name; if that fails, the source's current spread is used.
            try { return ZsfxSpread(z); }
            catch { return src.spread; }
        }

        // Goes over every live placed sound again: loops are watched, other
        // sounds re-measured if anything about them changed.
        internal static void Recheck(Vector3 listener)
        {
            // A changed muffling setting (strength, or muffling off) or "Under water" re-measures every playing
            // sound, as a change of the whole world would; with muffling off, that clears them.
            float strength = AcousticMath.OcclusionStrength;
            bool underwater = Plugin.UnderwaterOn.Value;
            if (strength != s_strength || underwater != s_underwater)
            { s_strength = strength; s_underwater = underwater; WorldChanged(listener, true, false); }
            bool occlusion = Plugin.Occlusion.Value;
            bool hrtf = Plugin.Hrtf.Value;
            float now = Time.time;
            foreach (var f in AcousticFilter.Live)
            {
                if (f == null) continue;
                // WatchLoop is cleared on every pass and set again only for playing, active loops,
                // which the loop watcher then re-measures.
                f.WatchLoop = false;
                if (f.Source == null || f.Voice || f.Cue || f.Kind == AcousticFilter.Kinds.Ocean ||
                    f.Kind == AcousticFilter.Kinds.Ambient || f.Kind == AcousticFilter.Kinds.Outside) continue;
                var src = f.Source;
                if (!src.isPlaying || src.spatialBlend < 0.5f) continue;
                if (f.Kind == AcousticFilter.Kinds.Other && hrtf && !f.Hrtf)
                {
                    f.TakePanning(src.spread);
                    f.Hrtf = true;
                }
                Area.Measure(f, f.transform);
                f.Placed = true;
                f.Physical(Plugin.RealDistance.Value && !f.WorldRandomAmbient, false);
                Budget.Note(f, (f.transform.position - listener).magnitude);
                if (!f.Active || !occlusion) continue;
                if (src.loop) { f.WatchLoop = true; continue; }
                // A sound just started was measured when it started.
                if (f.Kind == default(AcousticFilter.Kinds) && now - f.StartedAt < 0.4f) continue;
                Vector3 p = f.transform.position;
                if (Unchanged(f, p, Hearing.At)) continue;
                f.InWaterAmount = Underwater.SubmergedAmount(p);
                Batch.Enqueue(f, p, Underwater.Muffles(p, f.transform), Plugin.RoomReverb.Value && !src.bypassReverbZones);
            }
        }

        internal static int WorldGen;
        private static float s_strength = 1f;   // the muffling strength sounds were last measured with
        private static bool s_underwater = true; // and the "Under water" setting
        internal static int DoorGen;
        private const int Kept = 64;             // how many recent changes the ledger holds
        static readonly Vector3[] ChangeAt = new Vector3[Kept];
        static readonly bool[] ChangeAll = new bool[Kept];

        // How far a sound or the ear may move before it is measured again.
        private const float LoopMoved = 0.12f;
        private const float EdgeMoved = 0.08f;
        private const float ModelMoved = 0.25f;
        // The least time between two checks of one loop.
        private const float LoopMinGap = 0.06f;
        private const float EdgeMinGap = 0.04f;

        internal static void WorldChanged(Vector3 at, bool everywhere, bool door)
        {
            WorldGen++;
            // The ledger is a ring of 64 entries. Change number n sits in cell n % 64, so the 65th
            // change overwrites the first.
            ChangeAt[WorldGen % Kept] = at;
            ChangeAll[WorldGen % Kept] = everywhere;
            // Doors and whole-world changes also advance DoorGen.
            if (door || everywhere) DoorGen++;
            AcousticTrace.RecordGeometry(at, everywhere, door, WorldGen);
            Batch.GeometryChanged(at, everywhere);
        }

        internal static bool NearLine(Vector3 p, Vector3 a, Vector3 b, float margin)
        {
            Vector3 d = b - a; float len2 = d.sqrMagnitude;
            float t = len2 > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / len2) : 0f;
            return (a + d * t - p).sqrMagnitude <= margin * margin;
        }

        // The geometry got changed near the line a-b since stamp was taken. True
        // also when the ledger no longer reaches that far back: "cannot tell" is
        // the one answer that carries no statement.
        internal static bool ChangedNear(int since, Vector3 a, Vector3 b, float margin)
        {
            if (since == WorldGen) return false;
            // Once 64 or more changes have passed since the stamp, or the stamp is negative, the
            // answer is true.
            if (WorldGen - since >= Kept || since < 0) return true;
            // The segment's terms are the same for every recorded point.
            float ax = a.x, ay = a.y, az = a.z;
            float dx = b.x - ax, dy = b.y - ay, dz = b.z - az;
            float d2 = dx * dx + dy * dy + dz * dz;
            float inverseD2 = d2 > 1e-6f ? 1f / d2 : 0f;
            float margin2 = margin * margin;
            int from = since + 1, to = WorldGen;
            for (int i = from; i <= to; i++)
            {
                int cell = i % Kept;
                // A whole-world change lies near every path.
                if (ChangeAll[cell]) return true;
                Vector3 q = ChangeAt[cell];
                float relX = q.x - ax;
                float relY = q.y - ay;
                float relZ = q.z - az;
                // This is the same projection as NearLine, inlined, with the segment terms worked
                // out once before the loop. A zero-length segment measures from a.
                float t = (relX * dx + relY * dy + relZ * dz) * inverseD2;
                if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
                float cx = dx * t - relX;
                float cy = dy * t - relY;
                float cz = dz * t - relZ;
                if (cx * cx + cy * cy + cz * cz <= margin2) return true;
            }
            return false;
        }

        // Nothing near the path changed and neither end has moved far enough
        // since the last measurement.
        private static bool Unchanged(AcousticFilter f, Vector3 at, Vector3 ear)
        {
            // The allowed movement depends on what the sound has: 0.25 m with a valid edge model,
            // 0.08 m with a wall near the ear, and 0.12 m otherwise.
            float moved = f.EdgeModelValid && f.EdgeCanOverride && f.EdgePositionKnown ? ModelMoved :
                HasNearbyWall(f, ear) ? EdgeMoved : LoopMoved;
            // The 5.5 m here matches the 30.25 (5.5 squared) used in HasNearbyWall.
            if (ChangedNear(f.CheckedGen, ear, at, 5.5f)) return false;
            if ((ear - f.CheckedFrom).sqrMagnitude >= moved * moved) return false;
            return (at - f.CheckedAt).sqrMagnitude < moved * moved;
        }

        // Whether the ear is within 5.5 m of a wall this sound was heard round.
        private static bool HasNearbyWall(AcousticFilter f, Vector3 ear)
        {
            if (f.Walls.Near && (ear - f.Walls.NearAt).sqrMagnitude < 30.25f) return true;
            if (f.Records != null)
            {
                foreach (var r in f.Records)
                {
                    // A record counts only while no change has landed within its span plus
                    // SameWall of it since it was taken.
                    if (r != null && r.Valid && (ear - r.At).sqrMagnitude < 30.25f &&
                        !ChangedNear(r.Gen, r.At, r.At, r.Span + SameWall)) return true;
                }
            }
            return false;
        }

        static bool s_myStep;
        // Your own sounds - your steps, and anything on your player - are heard
        // through your own walls.
        static internal bool Mine(Transform sound, AcousticFilter f)
        {
            var lp = Player.m_localPlayer;
            if (lp == null) return false;
            var me = lp.transform;
            // See MyStep below.
            if (s_myStep) return true;
            if (f != null && (f.Player == me || f.OwnStep)) return true;
            return sound != null && sound.IsChildOf(me);
        }

        internal static void WatchLoop(AcousticFilter f, Vector3 at, Vector3 ear, float now)
        {
            // Cheap checks first.
            if (now - f.CheckedTime < (HasNearbyWall(f, ear) ? EdgeMinGap : LoopMinGap) || !f.Active) return;
            if (Unchanged(f, at, ear)) return;

            var src = f.Source;
            // A loop that has stopped playing is no longer watched.
            if (src == null || !src.isPlaying) { f.WatchLoop = false; return; }
            // The filter rides with the sound source.
            var p = f.transform.position;
            f.InWaterAmount = Underwater.SubmergedAmount(p);
            Batch.Enqueue(f, p, Underwater.Muffles(p, f.transform), Plugin.RoomReverb.Value && !src.bypassReverbZones);
            s_loopChecks++;
        }

        internal static string Summary()
        {
            string line = "sounds checked " + s_checked + ", muffled " + s_muffled +
                (s_worst != null ? " (most: " + s_worst + ")" : "") +
                ", filters added late " + s_added + ", loop checks " + s_loopChecks +
                ", composite open-panel hits " + s_openProxyHits +
                ", saturated ray buffers " + s_saturatedRayBuffers + "; " + AudioProvenance.Summary() + "; " +
                AcousticFilter.Format();
            // The counters reset after each summary, so each line covers the time since the
            // previous one.
            s_checked = s_muffled = s_added = s_loopChecks = 0;
            s_openProxyHits = s_saturatedRayBuffers = 0;
            s_worstOcc = 0f;
            s_worst = null;
            return line;
        }

        // Marks the local player's own footsteps while the game plays them.
        [HarmonyPatch(typeof(FootStep), "DoEffect")]
        private static class MyStep
        {
            static void Prefix(FootStep __instance)
            {
                var lp = Player.m_localPlayer;
                s_myStep = lp != null && __instance.transform.IsChildOf(lp.transform);
            }

            /// <summary>
            /// The finalizer clears the flag even when DoEffect throws, and passes the exception on
            /// unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                s_myStep = false;
                return __exception;
            }
        }
    }
}
