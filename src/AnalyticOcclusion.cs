/*
 * Computes how much of a source disk, seen from the listener, is hidden behind one box collider,
 * and turns that coverage plus edge diffraction into a gain and cutoff for an AcousticFilter. Bind
 * stores the wall and its material values on the filter. Refresh evaluates synchronously through
 * Evaluate and BoxCoverage, and skips the work while the cached pose, world generation, strength,
 * water amount and indirect gain are unchanged. AnalyticWorker runs the same geometry on a
 * thread-pool thread: Request copies transforms into plain structs, Submit sets a shared state to
 * 1, Work sets it to 2, and CompleteReady applies results that are still current and sets it back
 * to 0.
 */
using System;
using System.Threading;
using UnityEngine;

namespace ElmeLix
{
    // Occlusion of one source by one box-shaped wall. The face of the wall is treated
    // as a Fresnel screen: the covered part of the source disk and the edge diffraction
    // give the direct gain and cutoff.
    //
    // The result is cached per stable listener/source pose and combined with the
    // current water amount and the indirect path before use.
    internal static class AnalyticOcclusion
    {
        /// <summary>
        /// Area under the unit circle from 0 to x, (x·sqrt(1-x²) + asin x)/2. The clamp caps it at
        /// Arc(1) = π/4, a quarter of the unit disk.
        /// </summary>
        static float Arc(float x)
        {
            x = Mathf.Clamp01(x);
            return 0.5f*(x*Mathf.Sqrt(Mathf.Max(0, 1 - x*x)) + Mathf.Asin(x));
        }
        /// <summary>
        /// Signed area of the unit disk inside the rectangle between the origin and (x,y). Up to u
        /// = h the strip has full height b; past h the circle bounds it, which adds Arc(a)-Arc(h).
        /// Example: x = y = 1 gives b = 1, h = 0, value = π/4. The sign follows the quadrant, so
        /// the four-term sum in DiskRectangle cancels correctly.
        /// </summary>
        static float Primitive(float x, float y)
        {
            // A zero side encloses no area, and this also keeps the sign test from deciding a zero
            // case.
            if(x == 0 || y == 0) return 0;
            float sign = (x < 0) == (y < 0) ? 1 : -1;
            float a = Mathf.Min(Mathf.Abs(x), 1);
            float b = Mathf.Min(Mathf.Abs(y), 1);
            float h = Mathf.Sqrt(Mathf.Max(0, 1 - b*b));
            float value = b * Mathf.Min(a, h);
            if(a > h) value += Arc(a) - Arc(h);
            return sign*value;
        }
        /// <summary>
        /// Fraction of the unit disk inside [x0,x1]×[y0,y1], found by inclusion-exclusion on
        /// Primitive. Example: (-1,-1,1,1) sums four ±π/4 terms to π, giving 1; (0,-1,1,1) gives
        /// π/2, so 0.5.
        /// </summary>
        internal static float DiskRectangle(float x0, float y0, float x1, float y1)
        {
            // Empty or inverted rectangles cover nothing.
            if(x0 >= x1 || y0 >= y1) return 0;
            float integral = Primitive(x1,y1) - Primitive(x0,y1) - Primitive(x1,y0) + Primitive(x0,y0);
            return Mathf.Clamp01(integral/Mathf.PI);
        }
        /// <summary>
        /// Index 0 is x, 1 is y, and any other index is z.
        /// </summary>
        static float Component(Vector3 v, int i) => i switch { 0 => v.x, 1 => v.y, _ => v.z };
        /// <summary>
        /// Shorthand that discards clearance, path lengths and edge point.
        /// </summary>
        internal static bool BoxCoverage(BoxCollider box, Vector3 listener, Vector3 source,
            float radius, out float covered)
        {
            return BoxCoverage(box, listener, source, radius, out covered, out _, out _, out _, out _);
        }

        /// <summary>
        /// Returns false when there is no usable geometry: a disabled or inactive box, a radius of
        /// zero or less, coincident listener and source, or a ray parallel to the chosen face.
        /// Returns true with zero coverage when the face plane is not between the two points.
        /// </summary>
        internal static bool BoxCoverage(BoxCollider box, Vector3 listener, Vector3 source,
            float radius, out float covered, out float clearance, out float d1, out float d2,
            out Vector3 edge)
        {
            // Each early return leaves covered at 0 and the edge at the source.
            covered = 0; clearance = 0; d1 = d2 = 0; edge = source;
            if(box == null || !box.enabled || !box.gameObject.activeInHierarchy || radius <= 0) return false;
            Vector3 scale = box.transform.lossyScale;
            Vector3 size = box.size;
            // World extents; the absolute values keep negative scale from giving negative areas.
            float wx = Mathf.Abs(size.x*scale.x), wy = Mathf.Abs(size.y*scale.y);
            float wz = Mathf.Abs(size.z*scale.z);
            Vector3 toSource = source - listener;
            float distance = toSource.magnitude;
            if(distance <= 1e-5f) return false;
            Vector3 ray = toSource/distance;
            Vector3 ax = box.transform.TransformDirection(Vector3.right);
            Vector3 ay = box.transform.TransformDirection(Vector3.up);
            Vector3 az = box.transform.TransformDirection(Vector3.forward);

            // The face with the largest area projected along the ray is the screen.
            float areaX = Mathf.Abs(Vector3.Dot(ray,ax))*wy*wz;
            // The face normal to X spans wy by wz, and likewise for the others. Ties go to X, then
            // Y.
            float areaY = Mathf.Abs(Vector3.Dot(ray,ay))*wx*wz;
            float areaZ = Mathf.Abs(Vector3.Dot(ray,az))*wx*wy;
            int normalAxis = areaX >= areaY && areaX >= areaZ ? 0 : areaY >= areaZ ? 1 : 2;
            // a and b are the two axes lying in the chosen face, taken cyclically after the
            // normal.
            int a = (normalAxis + 1) % 3, b = (normalAxis + 2) % 3;
            Vector3 normal = normalAxis == 0 ? ax : normalAxis == 1 ? ay : az;
            float facing = Vector3.Dot(toSource, normal);
            if(Mathf.Abs(facing) < 1e-5f) return false;
            // t is the fraction of the listener-to-source segment at which it crosses the plane
            // through the box center along the normal. Example: a center halfway along the segment
            // gives t = 0.5.
            float t = Vector3.Dot(box.transform.TransformPoint(box.center)-listener,normal)/facing;
            // The plane lies behind the listener or past the source, so the source counts as
            // evaluated but unoccluded.
            if(t <= 0 || t >= 1) return true;

            // Local hit point relative to the collider center, so the face is
            // [-halfA,halfA]×[-halfB,halfB] in unscaled units.
            Vector3 hit = box.transform.InverseTransformPoint(listener + toSource*t) - box.center;
            float scaleA = Mathf.Abs(Component(scale,a)), scaleB = Mathf.Abs(Component(scale,b));
            // The source disk shrinks in proportion to its distance from the listener. Example:
            // radius 2 at t = 0.25 gives 0.5 on the screen.
            float screenRadius = radius*t;
            // Radii in local units per axis. Dividing by them maps the disk onto a unit disk even
            // under non-uniform scale; the 1e-5 floor guards against zero scale.
            float radiusA = screenRadius / Mathf.Max(1e-5f, scaleA);
            float radiusB = screenRadius / Mathf.Max(1e-5f, scaleB);
            if(radiusA <= 1e-5f || radiusB <= 1e-5f) return false;
            float halfA = Component(size,a)*.5f, halfB = Component(size,b)*.5f;
            float ha = Component(hit,a), hb = Component(hit,b);
            // Face bounds relative to the hit, in disk radii. Example: a centered hit with halfA =
            // halfB = 1 and radii of 0.5 gives bounds of ±2, so coverage is 1.
            covered = DiskRectangle((-halfA-ha)/radiusA,(-halfB-hb)/radiusB,
                                    ( halfA-ha)/radiusA,( halfB-hb)/radiusB);
            // Signed distance to the finite face: negative points are over it.
            float dA = (halfA - Mathf.Abs(ha))*scaleA;
            // dA and dB are world-unit margins from the hit to the face edges, positive inside.
            float dB = (halfB - Mathf.Abs(hb))*scaleB;
            // Inside the face, clearance is minus the distance to the nearest edge. Outside, it is
            // the distance to the rectangle. Example: dA = -0.3 and dB = -0.4 give 0.5; dA = -0.3
            // and dB = 0.2 give 0.3.
            if(dA >= 0 && dB >= 0) clearance = -Mathf.Min(dA,dB);
            else
            {
                float outA = Mathf.Max(0, -dA), outB = Mathf.Max(0, -dB);
                clearance = Mathf.Sqrt(outA*outA+outB*outB);
            }

            // Nearest point on the rim of the face.
            Vector3 edgeHit = hit;
            // Snap the axis with the smaller margin to the rim on the hit's side; a zero
            // coordinate goes to the positive side.
            if(dA <= dB) edgeHit[a] = Mathf.Sign(ha == 0 ? 1 : ha) * halfA;
            else edgeHit[b] = Mathf.Sign(hb == 0 ? 1 : hb) * halfB;
            // When the hit is outside, the other coordinate can lie past the face, so both are
            // clamped onto the rectangle.
            edgeHit[a] = Mathf.Clamp(edgeHit[a], -halfA, halfA);
            edgeHit[b] = Mathf.Clamp(edgeHit[b], -halfB, halfB);
            edge = box.transform.TransformPoint(box.center + edgeHit);
            // d1 is the path from the listener to the screen and d2 the path from the screen to
            // the source, both along the direct ray.
            d1 = t*distance; d2 = (1-t)*distance;
            return true;
        }
        /// <summary>
        /// Null arguments leave the filter untouched. Clearing AnalyticPoseValid makes the next
        /// Refresh or Request recompute. The low value is stored as the square of solid.First.
        /// </summary>
        internal static void Bind(AcousticFilter f, BoxCollider wall, Solids.Info solid, Vector3 source)
        {
            if(f==null || wall==null || solid==null) return;
            f.AnalyticWall = wall; f.AnalyticSource = source; f.AnalyticWorldGen = Occlusion.WorldGen;
            f.AnalyticPoseValid = false;
            f.AnalyticLow = solid.First*solid.First;
            f.AnalyticMid = SpectralPaths.HighEnergy(solid.First, solid.Cut);
        }
        /// <summary>
        /// Defaults mean no occlusion: unit gain and a 22000 Hz cutoff.
        /// </summary>
        internal static bool Evaluate(AcousticFilter f, Vector3 listener, Vector3 source,
            out float gain, out float cutoff, out float covered)
        {
            gain = 1f;
            cutoff = 22000f;
            covered = 0f;
            if(f == null || f.AnalyticWall == null) return false;
            // If geometry near the listener or source changed since the wall was bound, the
            // binding is dropped.
            if(Occlusion.ChangedNear(f.AnalyticWorldGen, listener, source, 5.5f))
            {
                f.AnalyticWall = null;
                return false;
            }

            // Coverage is measured against the projected source disk, not the raw source point.
            var projection = SourceVolume.Project(f, listener, source);
            if(!BoxCoverage(f.AnalyticWall, listener, projection.Center, projection.Radius,
                out covered, out float clearance, out float d1, out float d2, out Vector3 edge))
            {
                return false;
            }
            // Because AnalyticLow is First², lowField is |First| clamped to 1. The fields feed
            // FresnelEdge at 125 Hz and 2000 Hz, and zero coverage leaves both intensities at 1.
            float lowField = Mathf.Sqrt(Mathf.Clamp01(f.AnalyticLow));
            float midField = Mathf.Sqrt(Mathf.Clamp01(f.AnalyticMid));
            float lowIntensity = covered > 0f
                ? FresnelEdge.Intensity(clearance, d1, d2, 125f, lowField)
                : 1f;
            float midIntensity = covered > 0f
                ? FresnelEdge.Intensity(clearance, d1, d2, 2000f, midField)
                : 1f;

            f.AnalyticEdgePoint = edge;
            // uncoveredLow is the low-band intensity that arrives: the uncovered part in full plus
            // the covered part at lowI. Example: covered 0.5 and lowI 0.2 give 0.6. With
            // AnalyticLow 0.04 the bend share is 0.5·0.16/0.6 ≈ 0.13.
            float uncoveredLow = 1f - covered*(1f-lowIntensity);
            f.AnalyticBendShare = covered * Mathf.Max(0, lowIntensity-f.AnalyticLow)
                / Mathf.Max(1e-6f, uncoveredLow);

            // Per-band level reaching the listener, the same blend as uncoveredLow.
            float structureLow = 1f - covered*(1f-lowIntensity);
            float structureMid = 1f - covered*(1f-midIntensity);
            float strength = AcousticMath.OcclusionStrength;
            // The bend share is scaled by strength clamped to [0,1], so zero strength removes any
            // routing.
            f.AnalyticBendShare *= Mathf.Clamp01(strength);
            // Zero or negative strength returns the unoccluded defaults while still reporting
            // coverage.
            if(strength <= 0f) return true;
            // Strength acts as an exponent: strength 2 turns 0.6 into 0.36. The 1e-8 floor keeps
            // Pow defined at zero, and exactly 1 skips the call.
            if(Mathf.Abs(strength - 1f) > 1e-5f)
            {
                structureLow = Mathf.Pow(Mathf.Max(1e-8f,structureLow), strength);
                structureMid = Mathf.Pow(Mathf.Max(1e-8f,structureMid), strength);
            }
            // The high band is given the smaller of the two levels, so it never exceeds the low
            // band.
            SpectralPaths.Decode(structureLow, Mathf.Min(structureLow, structureMid), out gain, out cutoff);
            return true;
        }
        internal static void Refresh(AcousticFilter f, Vector3 listener, Vector3 source)
        {
            // Nothing happens unless analytic mode is on with a bound wall and the filter is
            // placed, active and playing with the plugin features enabled.
            if(!f.AnalyticActive || f.AnalyticWall == null || !f.Active || !f.Placed
               || f.Source == null || !f.Source.isPlaying || !Plugin.Enabled.Value
               || !Plugin.Occlusion.Value) return;
            float strength = AcousticMath.OcclusionStrength;
            if(f.AnalyticPoseValid && f.AnalyticWorldGen == Occlusion.WorldGen
               && (listener-f.AnalyticLastEar).sqrMagnitude < 1e-10f
               && (source-f.AnalyticLastSource).sqrMagnitude < 1e-10f
               && Mathf.Abs(strength-f.AnalyticLastStrength)<1e-5f
               && Mathf.Abs(f.UnderAmount-f.AnalyticLastWater)<1e-5f
               && Mathf.Abs(f.AnalyticIndirectGain-f.AnalyticLastIndirect)<1e-5f)
            {
                return;
            }
            // On failure, analytic mode is switched off and the filter keeps its previous targets.
            if(!Evaluate(f, listener, source, out float gain, out float cutoff, out float coverage))
            {
                f.AnalyticActive = false;
                f.AnalyticPoseValid = false;
                return;
            }
            // The snapshot here is what the cache test above compares against.
            f.AnalyticPoseValid = true;
            f.AnalyticLastEar = listener;
            f.AnalyticLastSource = source;
            f.AnalyticLastStrength = strength;
            f.AnalyticLastWater = f.UnderAmount;
            f.AnalyticLastIndirect = f.AnalyticIndirectGain;
            f.AnalyticWorldGen = Occlusion.WorldGen;
            f.LastCoverage = coverage; f.LastOcc = coverage;
            // Without a portal, the route point moves from the source toward the diffraction edge
            // by the bend share. Example: a share of 0.25 puts it a quarter of the way, and
            // routing turns on only above 0.001.
            if(!f.AnalyticHasPortal)
            {
                float share = Mathf.Clamp01(f.AnalyticBendShare);
                f.Routed = share > .001f;
                f.RoutePoint = Vector3.Lerp(source, f.AnalyticEdgePoint, share);
            }
            // The indirect path is mixed in by the square root of coverage. Example: indirect gain
            // 0.5 at coverage 0.25 gives a fraction of 0.25.
            if(f.AnalyticIndirectGain > 0f && coverage > 0f)
            {
                float fraction = f.AnalyticIndirectGain * Mathf.Sqrt(coverage);
                SpectralPaths.Combine(gain, cutoff, fraction, f.AnalyticIndirectCutoff,
                    out gain, out cutoff);
            }
            // The underwater amount is applied after the indirect mix.
            Underwater.Apply(ref gain, ref cutoff, f.UnderAmount);
            // Set is called only when gain moves by more than 0.0001 or cutoff by more than 1 Hz.
            if(Mathf.Abs(f.TargetGain-gain)>.0001f || Mathf.Abs(f.TargetCutoff-cutoff)>1f)
                f.Set(gain,cutoff,false);
        }
    }

    // The worker computes on plain data only and never touches Unity objects.
    // One state value hands the queue between main thread and worker, and the
    // consumer rejects abandoned or stale outputs.
    internal static class AnalyticWorker
    {
        /// <summary>
        /// Parallel arrays indexed by queue slot. They start at 128 and double together when full.
        /// </summary>
        private static Input[] s_inputs = new Input[128];
        private static Meta[] s_meta = new Meta[128];
        private static Output[] s_outputs = new Output[128];
        /// <summary>
        /// Number of queued slots.
        /// </summary>
        private static int s_count;
        /// <summary>
        /// 0 means the main thread owns the queue, 1 means the worker is computing, and 2 means
        /// outputs are ready.
        /// </summary>
        private static int s_state;
        private static bool s_initialized;
        /// <summary>
        /// One cached delegate is reused for every queue call.
        /// </summary>
        private static readonly WaitCallback WorkCallback = _ => Work();

        /// <summary>
        /// Plain copies of everything Compute reads, so the worker touches no Unity objects.
        /// </summary>
        struct Input
        {
            internal Matrix4x4 World, Inverse;
            internal Quaternion Rotation;
            internal Vector3 Size, Center, Scale, Listener, Source;
            internal float Radius, WallLow, WallMid, Strength;
        }
        /// <summary>
        /// Main-thread bookkeeping used to match a result to its filter and to detect staleness.
        /// Source is the raw source, while Input.Source is the projected center.
        /// </summary>
        struct Meta
        {
            internal AcousticFilter Filter;
            internal BoxCollider Box;
            internal Vector3 Listener, Source, BoundSource;
            internal int Generation;
            internal float WallLow, WallMid, Strength;
        }
        /// <summary>
        /// Valid mirrors the return value of BoxCoverage and Failed marks an exception; Low and
        /// High are the band levels passed to Decode.
        /// </summary>
        struct Output
        {
            internal bool Valid, Failed;
            internal float Covered, Bend, Low, High;
            internal Vector3 Edge;
        }

        /// <summary>
        /// Queues one filter for the worker, with the same guards as Refresh.
        /// </summary>
        internal static void Request(AcousticFilter f, Vector3 listener, Vector3 source)
        {
            // No queue mutation while the worker owns the queue.
            if(Volatile.Read(ref s_state) != 0 || !f.AnalyticActive || f.AnalyticWall == null
               || !f.Active || !f.Placed || f.Source == null || !f.Source.isPlaying
               || !Plugin.Enabled.Value || !Plugin.Occlusion.Value) return;

            // A stable listener/source pose needs no new computation.
            float strength = AcousticMath.OcclusionStrength;
            // Same cache test as Refresh.
            if(f.AnalyticPoseValid && f.AnalyticWorldGen == Occlusion.WorldGen
               && (listener-f.AnalyticLastEar).sqrMagnitude < 1e-10f
               && (source-f.AnalyticLastSource).sqrMagnitude < 1e-10f
               && Mathf.Abs(strength-f.AnalyticLastStrength)<1e-5f
               && Mathf.Abs(f.UnderAmount-f.AnalyticLastWater)<1e-5f
               && Mathf.Abs(f.AnalyticIndirectGain-f.AnalyticLastIndirect)<1e-5f)
            {
                return;
            }
            // Unlike Evaluate, this also switches analytic mode off.
            if(Occlusion.ChangedNear(f.AnalyticWorldGen, listener, source, 5.5f))
            {
                f.AnalyticWall = null;
                f.AnalyticActive = false;
                f.AnalyticPoseValid = false;
                return;
            }
            BoxCollider box = f.AnalyticWall;
            if(box == null || !box.enabled || !box.gameObject.activeInHierarchy)
            {
                f.AnalyticActive = false;
                f.AnalyticPoseValid = false;
                return;
            }

            var projection = SourceVolume.Project(f, listener, source);
            // All three arrays grow together, so slot indices stay aligned.
            if(s_count == s_inputs.Length)
            {
                int size = s_inputs.Length*2;
                Array.Resize(ref s_inputs, size);
                Array.Resize(ref s_meta, size);
                Array.Resize(ref s_outputs, size);
            }
            Transform box_transform = box.transform;
            s_inputs[s_count] = new Input
            {
                World = box_transform.localToWorldMatrix,
                Inverse = box_transform.worldToLocalMatrix,
                Rotation = box_transform.rotation,
                Size = box.size,
                Center = box.center,
                Scale = box_transform.lossyScale,
                Listener = listener,
                Source = projection.Center,
                Radius = projection.Radius,
                WallLow = f.AnalyticLow,
                WallMid = f.AnalyticMid,
                Strength = strength
            };
            s_meta[s_count] = new Meta
            {
                Filter = f,
                Box = box,
                Listener = listener,
                Source = source,
                BoundSource = f.AnalyticSource,
                Generation = f.AnalyticWorldGen,
                WallLow = f.AnalyticLow,
                WallMid = f.AnalyticMid,
                Strength = strength
            };
            s_count++;
        }

        /// <summary>
        /// Returns at once if nothing is queued or a worker still holds the queue.
        /// </summary>
        internal static void Submit()
        {
            if(s_count == 0 || Volatile.Read(ref s_state) != 0) return;
            if(!s_initialized)
            {
                // FresnelEdge.Field is called once on the main thread before any worker runs.
                FresnelEdge.Field(0f, out _, out _);
                s_initialized = true;
            }
            // The state is set to 1 before queuing, so a fast worker's write of 2 cannot be
            // overwritten afterwards.
            Volatile.Write(ref s_state, 1);
            bool queued = false;
            try
            {
                // Platforms without a thread pool can throw here; that case is treated as not
                // queued.
                queued = ThreadPool.QueueUserWorkItem(WorkCallback);
            }
            catch(NotSupportedException) {}
            // Fallback: the main thread takes the queue back and evaluates each entry
            // synchronously with its raw pose.
            if(!queued)
            {
                Volatile.Write(ref s_state, 0);
                for(int i = 0; i < s_count; i++)
                    AnalyticOcclusion.Refresh(s_meta[i].Filter, s_meta[i].Listener, s_meta[i].Source);
                s_count = 0;
            }
        }

        /// <summary>
        /// Reads the count once; an exception on one entry marks only that output as Failed.
        /// </summary>
        private static void Work()
        {
            int count = s_count;
            for(int i = 0; i < count; i++)
            {
                try { s_outputs[i] = Compute(s_inputs[i]); }
                catch(Exception) { s_outputs[i] = new Output { Failed = true }; }
            }
            // Written after every output, so a main-thread read of 2 sees the finished outputs.
            Volatile.Write(ref s_state, 2);
        }

        /// <summary>
        /// Repeats BoxCoverage and Evaluate on plain data. Axes come from the rotation, and points
        /// go through the stored matrices.
        /// </summary>
        private static Output Compute(Input s)
        {
            // Defaults are unoccluded, with Valid false until the geometry checks pass.
            var result = new Output { Edge = s.Source, Low = 1f, High = 1f };
            Vector3 to = s.Source - s.Listener;
            float distance = to.magnitude;
            if(distance <= 1e-5f || s.Radius <= 0) return result;
            Vector3 ray = to / distance;
            Vector3 ax = s.Rotation * Vector3.right;
            Vector3 ay = s.Rotation * Vector3.up;
            Vector3 az = s.Rotation * Vector3.forward;

            float wx = Mathf.Abs(s.Size.x * s.Scale.x), wy = Mathf.Abs(s.Size.y * s.Scale.y);
            float wz = Mathf.Abs(s.Size.z * s.Scale.z);
            float areaX = Mathf.Abs(Vector3.Dot(ray, ax)) * wy * wz;
            float areaY = Mathf.Abs(Vector3.Dot(ray, ay)) * wx * wz;
            float areaZ = Mathf.Abs(Vector3.Dot(ray, az)) * wx * wy;
            int normalAxis = areaX >= areaY && areaX >= areaZ ? 0 : areaY >= areaZ ? 1 : 2;
            int a = (normalAxis + 1) % 3, b = (normalAxis + 2) % 3;
            Vector3 normal = normalAxis == 0 ? ax : normalAxis == 1 ? ay : az;
            float facing = Vector3.Dot(to, normal);
            if(Mathf.Abs(facing) < 1e-5f) return result;
            float t = Vector3.Dot(s.World.MultiplyPoint3x4(s.Center) - s.Listener, normal) / facing;
            // Valid is set before the segment test, so a plane outside the segment yields an
            // unoccluded but valid result.
            result.Valid = true;
            if(t <= 0 || t >= 1) return result;

            Vector3 hit = s.Inverse.MultiplyPoint3x4(s.Listener + to * t) - s.Center;
            float scaleA = Mathf.Abs(s.Scale[a]), scaleB = Mathf.Abs(s.Scale[b]);
            float screenRadius = s.Radius * t;
            float radiusA = screenRadius / Mathf.Max(1e-5f, scaleA);
            float radiusB = screenRadius / Mathf.Max(1e-5f, scaleB);
            // A degenerate radius is reported as invalid, matching the false return of
            // BoxCoverage.
            if(radiusA <= 1e-5f || radiusB <= 1e-5f) { result.Valid = false; return result; }
            float halfA = s.Size[a]*.5f, halfB = s.Size[b]*.5f;
            float ha = hit[a], hb = hit[b];
            float covered = AnalyticOcclusion.DiskRectangle((-halfA - ha) / radiusA, (-halfB - hb) / radiusB,
                (halfA - ha) / radiusA, (halfB - hb) / radiusB);
            float dA = (halfA - Mathf.Abs(ha)) * scaleA, dB = (halfB - Mathf.Abs(hb)) * scaleB;
            float clearance = dA >= 0 && dB >= 0 ? -Mathf.Min(dA, dB)
                : Mathf.Sqrt(Mathf.Max(0,-dA) * Mathf.Max(0,-dA) + Mathf.Max(0,-dB) * Mathf.Max(0,-dB));
            Vector3 edgeHit = hit;
            if(dA <= dB) edgeHit[a] = Mathf.Sign(ha == 0 ? 1 : ha) * halfA;
            else edgeHit[b] = Mathf.Sign(hb == 0 ? 1 : hb) * halfB;
            edgeHit[a] = Mathf.Clamp(edgeHit[a], -halfA, halfA);
            edgeHit[b] = Mathf.Clamp(edgeHit[b], -halfB, halfB);
            Vector3 edge = s.World.MultiplyPoint3x4(s.Center + edgeHit);
            float d1 = t*distance, d2=(1-t)*distance;
            float lowField = Mathf.Sqrt(Mathf.Clamp01(s.WallLow));
            float midField = Mathf.Sqrt(Mathf.Clamp01(s.WallMid));
            float lowI = covered > 0 ? FresnelEdge.Intensity(clearance,d1,d2,125f,lowField) : 1;
            float midI = covered > 0 ? FresnelEdge.Intensity(clearance,d1,d2,2000f,midField) : 1;
            float uncoveredLow = 1 - covered*(1-lowI);
            float bend = covered * Mathf.Max(0,lowI-s.WallLow) / Mathf.Max(1e-6f,uncoveredLow);
            float structureLow = 1 - covered*(1-lowI);
            float structureMid = 1 - covered*(1-midI);
            bend *= Mathf.Clamp01(s.Strength);
            // Zero strength skips Pow. Because the bend was already scaled by Clamp01(0), Low and
            // High become 1 and the bend becomes 0.
            if(s.Strength > 0f && Mathf.Abs(s.Strength - 1f) > 1e-5f)
            {
                structureLow = Mathf.Pow(Mathf.Max(1e-8f,structureLow), s.Strength);
                structureMid = Mathf.Pow(Mathf.Max(1e-8f,structureMid), s.Strength);
            }
            result.Covered = covered;
            result.Bend = bend;
            result.Low = s.Strength <= 0f ? 1f : structureLow;
            result.High = s.Strength <= 0f ? 1f : Mathf.Min(structureLow, structureMid);
            result.Edge = edge;
            return result;
        }

        /// <summary>
        /// Does nothing unless the worker has finished.
        /// </summary>
        internal static void CompleteReady()
        {
            if(Volatile.Read(ref s_state) != 2) return;
            for(int i = 0; i < s_count; i++)
            {
                Meta m = s_meta[i];
                AcousticFilter f = m.Filter;
                // Skips results whose filter is gone or inactive, whose wall, source binding,
                // generation, materials or strength changed, whose nearby geometry changed, or
                // whose listener or emitter moved more than 1 unit, since the threshold is on
                // squared distance.
                if(f == null || !f.AnalyticActive || !f.Active || !f.Placed
                   || f.Source == null || !f.Source.isPlaying || f.AnalyticWall != m.Box
                   || f.AnalyticWorldGen != m.Generation
                   || Occlusion.ChangedNear(m.Generation, m.Listener, m.Source, 5.5f)
                   || f.AnalyticSource != m.BoundSource || Mathf.Abs(f.AnalyticLow-m.WallLow)>1e-5f
                   || Mathf.Abs(f.AnalyticMid-m.WallMid)>1e-5f
                   || Mathf.Abs(AcousticMath.OcclusionStrength-m.Strength)>1e-5f
                   || (Hearing.At-m.Listener).sqrMagnitude>1f
                   || (f.transform.position-m.Source).sqrMagnitude>1f)
                {
                    continue;   // abandoned or stale: never overwrite live state
                }
                Output result = s_outputs[i];
                // A failed computation falls back to the synchronous path.
                if(result.Failed) { f.AnalyticPoseValid = false; AnalyticOcclusion.Refresh(f,m.Listener,m.Source); continue; }
                if(!result.Valid) { f.AnalyticPoseValid=false; f.AnalyticActive=false; continue; }
                // The snapshot records the queued pose, not the current one.
                f.AnalyticPoseValid = true;
                f.AnalyticWorldGen = Occlusion.WorldGen;
                f.AnalyticLastEar = m.Listener; f.AnalyticLastSource = m.Source;
                f.AnalyticLastStrength = m.Strength;
                f.AnalyticLastWater = f.UnderAmount;
                f.AnalyticLastIndirect = f.AnalyticIndirectGain;
                f.AnalyticEdgePoint = result.Edge;
                f.AnalyticBendShare = result.Bend;
                f.LastCoverage = result.Covered; f.LastOcc = result.Covered;
                // Same finishing steps as Refresh: decode, route, indirect mix, underwater, then a
                // thresholded Set.
                SpectralPaths.Decode(result.Low, result.High, out float gain, out float cutoff);
                if(!f.AnalyticHasPortal)
                {
                    float share = Mathf.Clamp01(result.Bend);
                    f.Routed = share > .001f;
                    f.RoutePoint = Vector3.Lerp(m.Source, result.Edge, share);
                }
                if(f.AnalyticIndirectGain > 0f && result.Covered > 0f)
                {
                    float fraction = f.AnalyticIndirectGain*Mathf.Sqrt(result.Covered);
                    SpectralPaths.Combine(gain,cutoff,fraction,f.AnalyticIndirectCutoff,out gain,out cutoff);
                }
                Underwater.Apply(ref gain,ref cutoff,f.UnderAmount);
                if(Mathf.Abs(f.TargetGain-gain)>.0001f || Mathf.Abs(f.TargetCutoff-cutoff)>1f)
                    f.Set(gain,cutoff,false);
            }
            // The queue is cleared and handed back only after every entry has been handled.
            s_count = 0;
            Volatile.Write(ref s_state, 0);
        }

        /// <summary>
        /// Discards the queue. A result that is already finished is dropped without being applied.
        /// </summary>
        internal static void Flush()
        {
            // Never release the queue while a worker is still reading it.
            while(Volatile.Read(ref s_state) == 1) Thread.Yield();
            s_count = 0;
            Volatile.Write(ref s_state, 0);
        }
    }
}
