using System;
using System.Collections.Generic;
using UnityEngine;
namespace ElmeLix
{
    // The measured shape of a sound's owner, computed on first activation and
    // cached per owner transform.
    internal static class Area
    {
        /// <summary>
        /// Largest allowed half-extent on any axis after owner scale; a union wider than this is
        /// stored as an invalid shape.
        /// </summary>
        private const float Biggest = 4f;
        // Authored range at which a fire loop reaches full level.
        private const float ReferenceFireRange = 10f;
        /// <summary>
        /// Drops cached shapes for the owner and all its ancestors, then flags every live filter
        /// whose root is the owner, inside it, or above it, so the next Measure recomputes. A null
        /// owner does nothing.
        /// </summary>
        internal static void Invalidate(Transform owner)
        {
            if (owner == null) return;
            for (Transform t = owner; t != null; t = t.parent)
            {
                Shapes.Remove(t.GetInstanceID());
                WeaponShapes.Remove(t.GetInstanceID());
            }
            foreach (AcousticFilter f in AcousticFilter.Live)
            {
                if (f == null || f.ShapeRoot == null) continue;
                if (f.ShapeRoot == owner || f.ShapeRoot.IsChildOf(owner) || owner.IsChildOf(f.ShapeRoot))
                {
                    f.AreaKnown = false;
                    Shapes.Remove(f.ShapeRoot.GetInstanceID());
                    WeaponShapes.Remove(f.ShapeRoot.GetInstanceID());
                }
            }
        }
        internal static void InvalidateAll()
        {
            Shapes.Clear();
            WeaponShapes.Clear();
            foreach (AcousticFilter f in AcousticFilter.Live) if (f != null) f.AreaKnown = false;
        }

        /// <summary>
        /// The search starts at the parent, so the sound's own object is never its owner. Without a
        /// parent there is no owner; with no marked ancestor the hierarchy root is used.
        /// </summary>
        private static Transform NearestOwner(Transform sound)
        {
            if (sound == null || sound.parent == null) return null;
            for (Transform t = sound.parent; t != null; t = t.parent)
                if (t.GetComponent<ZNetView>() != null || t.GetComponent<Character>() != null
                    || t.GetComponent<Piece>() != null || t.GetComponent<Container>() != null
                    || t.GetComponent<Fireplace>() != null || t.GetComponent<Destructible>() != null
                    || t.GetComponent<Rigidbody>() != null) return t;
            return sound.root;
        }
        internal static void Measure(AcousticFilter f, Transform sound)
        {
            if (f.AreaKnown)
            {
                // Bounds are computed once; a fire loop's level still follows
                // its authored range.
                if (f.FireLoop) f.SourceLevel = FireLevelFromRange(f.AuthoredMaxDistance);
                return;
            }
            // Set before measuring, so a failed measurement is not retried on every call until
            // invalidated.
            f.AreaKnown = true;
            Transform owner = f.ShapeRoot != null ? f.ShapeRoot : NearestOwner(sound);
            // A fire loop needs a Fireplace owner, a sound nested under it, and a looping source.
            bool fire = owner != null && owner.GetComponent<Fireplace>() != null
                && sound.IsChildOf(owner) && f.Source != null && f.Source.loop;
            // A source that stops counting as a fire loop returns to full level.
            if (f.FireLoop && !fire) f.SourceLevel = 1f;
            f.FireLoop = fire;
            if (fire) f.SourceLevel = FireLevelFromRange(f.AuthoredMaxDistance);
            // Cleared first, so every early return leaves a zero-sized area.
            f.ShapeCenter = Vector3.zero; f.ShapeHalf = Vector3.zero; f.AreaRadius = 0f;
            if (owner == null) return;
            Shape s;
            // Weapons use their own mesh-bounds cache; an invalid shape leaves the area at zero.
            if (!(f.WeaponSource ? WeaponCached(owner, out s) : Cached(owner, out s))) return;
            if (!f.WeaponSource && Plugin.Placement.Value) Voice(sound, owner);
            Vector3 sc = owner.lossyScale;
            // ShapeHalf keeps the unscaled local half; only the radius uses scale. Example: half
            // (0.5, 1, 2) with scale (2, 1, -1) gives (1, 1, 2), so the radius is 2 either way.
            Vector3 scaledHalf = new Vector3(s.Half.x * Mathf.Abs(sc.x), s.Half.y * Mathf.Abs(sc.y), s.Half.z * Mathf.Abs(sc.z));
            f.ShapeRoot = owner;
            f.ShapeCenter = s.Center; f.ShapeHalf = s.Half;
            // Weapons use their largest scaled half-extent; other sources
            // their wider horizontal one.
            f.AreaRadius = f.WeaponSource
                ? Mathf.Max(scaledHalf.x, Mathf.Max(scaledHalf.y, scaledHalf.z))
                : Mathf.Max(scaledHalf.x, scaledHalf.z);
        }
        // Moves a sound child to where its owner actually makes the sound:
        // a fireplace's sound goes to its nearest enabled light; a sound left
        // at another owner's origin goes to a light (fire sounds) or the
        // owner's collider centre.
        private static void Voice(Transform sound, Transform owner)
        {
            // Sounds outside the owner's hierarchy are never moved.
            if (sound.parent == null || !sound.IsChildOf(owner)) return;
            // Creatures keep their own sound placement.
            if (owner.GetComponent<Character>() != null) return;
            if (owner.GetComponent<Fireplace>() == null)
            {
                Vector3 detachedOffset = sound.position - owner.position;
                // A sound at least 1 cm from the owner origin (0.01 squared is 0.0001) is taken as
                // already placed.
                if (detachedOffset.sqrMagnitude >= 0.0001f) return;
                if (sound.name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A fire sound prefers the nearest light, even an inactive one.
                    Light hotLight = null;
                    float bestSqr = float.MaxValue;
                    foreach (Light candidate in owner.GetComponentsInChildren<Light>(true))
                    {
                        Vector3 d = candidate.transform.position - sound.position;
                        float dSqr = d.sqrMagnitude;
                        if (dSqr >= bestSqr) continue;
                        bestSqr = dSqr;
                        hotLight = candidate;
                    }
                    if (hotLight != null)
                    {
                        sound.position = hotLight.transform.position;
                        return;
                    }
                }
                // Otherwise the sound moves to the centre of the owner's colliders.
                Vector3 center;
                // If the owner has no valid shape, the sound stays at the origin.
                if (CenterOf(owner, out center)) sound.position = center;
                return;
            }
            // Only active, enabled lights count here; with none, the sound is left where it is.
            Light fire = null;
            float best = float.MaxValue;
            foreach (Light candidate in owner.GetComponentsInChildren<Light>(false))
            {
                if (candidate == null || !candidate.enabled) continue;
                float d = (candidate.transform.position - sound.position).sqrMagnitude;
                if (d >= best) continue;
                best = d; fire = candidate;
            }
            if (fire != null) sound.position = fire.transform.position;
        }
        internal static bool TopOf(Transform owner, out Vector3 top)
        {
            top = default;
            Shape s;
            if (!Cached(owner, out s)) return false;
            // World position of the centre of the shape's top face.
            top = owner.TransformPoint(s.Center + Vector3.up * s.Half.y);
            return true;
        }
        internal static bool CenterOf(Transform owner, out Vector3 at)
        {
            at = default;
            Shape s;
            if (!Cached(owner, out s)) return false;
            at = owner.TransformPoint(s.Center);
            return true;
        }

        // The enabled light child nearest to the owner's centre (or origin):
        // a Fireplace's origin is its ground contact, not the flame.
        internal static bool FlameOf(Transform owner, out Vector3 at)
        {
            bool found = CenterOf(owner, out at);
            // If there is no valid shape, lights are ranked by distance from the origin. The
            // result is false only when there is neither a shape nor a light.
            Vector3 from = found ? at : owner.position;
            float best = float.MaxValue;
            foreach (Light candidate in owner.GetComponentsInChildren<Light>(false))
            {
                if (candidate == null || !candidate.enabled) continue;
                float d = (candidate.transform.position - from).sqrMagnitude;
                if (d >= best) continue;
                best = d; at = candidate.transform.position; found = true;
            }
            return found;
        }

        private static bool Cached(Transform owner, out Shape s)
        {
            s = default;
            if (owner == null) return false;
            int key = owner.GetInstanceID();
            if (!Shapes.TryGetValue(key, out s))
            {
                // The whole cache is dropped once it grows past 8192 entries. Invalid shapes are
                // cached too, so an unmeasurable owner is not rescanned.
                if (Shapes.Count > 8192) Shapes.Clear();
                s = Of(owner);
                Shapes[key] = s;
            }
            return s.Valid;
        }

        private static readonly Dictionary<int, Shape> Shapes = new Dictionary<int, Shape>();
        private static readonly Dictionary<int, Shape> WeaponShapes = new Dictionary<int, Shape>();
        private struct Shape { internal Vector3 Center; internal Vector3 Half; internal bool Valid; }

        // Centre of a weapon's visible mesh bounds.
        internal static bool WeaponCenterOf(Transform weapon, out Vector3 center)
        {
            center = default;
            Shape s;
            if (!WeaponCached(weapon, out s)) return false;
            center = weapon.TransformPoint(s.Center);
            return true;
        }

        private static bool WeaponCached(Transform weapon, out Shape shape)
        {
            shape = default;
            if (weapon == null) return false;
            int key = weapon.GetInstanceID();
            if (!WeaponShapes.TryGetValue(key, out shape))
            {
                // The cache is dropped whole once it grows large.
                if (WeaponShapes.Count > 4096) WeaponShapes.Clear();
                shape = WeaponOf(weapon);
                WeaponShapes[key] = shape;
            }
            return shape.Valid;
        }

        // Union of the enabled mesh and skinned renderers in the weapon's local
        // space; without any, the colliders are used. Oversized unions are rejected.
        private static Shape WeaponOf(Transform weapon)
        {
            Bounds combined = default;
            bool have = false;
            foreach (MeshFilter mf in weapon.GetComponentsInChildren<MeshFilter>(false))
            {
                Mesh mesh = mf == null ? null : mf.sharedMesh;
                MeshRenderer mr = mf == null ? null : mf.GetComponent<MeshRenderer>();
                if (mesh == null || mr == null || !mr.enabled) continue;
                AddCorners(weapon, mf.transform, mesh.bounds, ref combined, ref have);
            }
            foreach (SkinnedMeshRenderer smr in weapon.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (smr == null || !smr.enabled || smr.sharedMesh == null) continue;
                // localBounds is the renderer's local-space bounds; sharedMesh
                // bounds are mesh-space and can disagree with rigged transforms.
                AddCorners(weapon, smr.transform, smr.localBounds, ref combined, ref have);
            }
            // Without a visible mesh the collider shape is used, but it is cached here, separately
            // from Shapes.
            if (!have) return Of(weapon);
            Vector3 halfWeapon = combined.extents, scale = weapon.lossyScale;
            if (halfWeapon.x * Mathf.Abs(scale.x) > Biggest || halfWeapon.y * Mathf.Abs(scale.y) > Biggest || halfWeapon.z * Mathf.Abs(scale.z) > Biggest) return default;
            return new Shape { Center = combined.center, Half = halfWeapon, Valid = true };
        }

        // Union of the owner's solid colliders in its local space.
        private static Shape Of(Transform owner)
        {
            Bounds combined = default;
            bool have = false;
            // When a creature owns its traversal capsule, use that exact capsule
            // instead of unioning helper colliders of its skeleton.
            CapsuleCollider cap = owner.GetComponent<Character>() != null ? owner.GetComponent<CapsuleCollider>() : null;
            if (cap != null && cap.enabled && !cap.isTrigger)
            {
                AddCollider(owner, cap, ref combined, ref have);
            }
            else
            {
                // This overload skips colliders on inactive objects.
                foreach (Collider c in owner.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger || !c.enabled) continue;
                    AddCollider(owner, c, ref combined, ref have);
                }
            }
            // No enabled solid collider leaves the shape invalid.
            if (!have) return default;
            // Oversized unions are rejected.
            Vector3 half = combined.extents, scale = owner.lossyScale;
            if (half.x * Mathf.Abs(scale.x) > Biggest || half.y * Mathf.Abs(scale.y) > Biggest || half.z * Mathf.Abs(scale.z) > Biggest)
                return default;
            return new Shape { Center = combined.center, Half = half, Valid = true };
        }

        private static void AddCollider(Transform owner, Collider c, ref Bounds combined, ref bool have)
        {
            Bounds local;
            Transform t = c.transform;
            // Each primitive is sized in its own local space, then its corners are mapped into the
            // owner's space.
            if (c is BoxCollider box) local = new Bounds(box.center, box.size);
            else if (c is SphereCollider sphere) local = new Bounds(sphere.center, Vector3.one * (2f * sphere.radius));
            else if (c is CapsuleCollider cap)
            {
                float radius = cap.radius;
                Vector3 size = Vector3.one * (radius * 2f);
                // Unity capsules use direction 0=X, 1=Y, 2=Z.
                size[cap.direction] = Mathf.Max(cap.height, radius * 2f);
                local = new Bounds(cap.center, size);
            }
            else if (c is MeshCollider mc && mc.sharedMesh != null) local = mc.sharedMesh.bounds;
            else
            {
                // Other colliders contribute their world bounds, mapped onto
                // the owner's local axes.
                // With no collider transform, the corners are taken as world points.
                AddCorners(owner, null, c.bounds, ref combined, ref have);
                return;
            }
            AddCorners(owner, t, local, ref combined, ref have);
        }

        /// <summary>
        /// Maps the eight corners through world space into owner space. A rotated box therefore
        /// adds its axis-aligned envelope, which is larger than the box.
        /// </summary>
        private static void AddCorners(Transform owner, Transform collider, Bounds bounds, ref Bounds combined, ref bool have)
        {
            Vector3 center = bounds.center, half = bounds.extents;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 corner = center + new Vector3(half.x * x, half.y * y, half.z * z);
                        Vector3 world = collider != null ? collider.TransformPoint(corner) : corner;
                        corner = owner.InverseTransformPoint(world);
                        if (have) combined.Encapsulate(corner);
                        else { combined = new Bounds(corner, Vector3.zero); have = true; }
                    }
        }

        // A fire loop's level scales with its authored range, up to 1.
        private static float FireLevelFromRange(float authoredRange)
        {
            // NaN, zero and negative ranges give full level. Example: range 5 gives 0.5, and 20 is
            // capped at 1.
            if (!(authoredRange > 0f) || float.IsNaN(authoredRange)) return 1f;
            return Mathf.Min(1f, authoredRange / ReferenceFireRange);
        }

        // Angular width of a radius-sized area seen at dist, 0..1.
        internal static float WidthAt(float radius, float dist)
        {
            if (radius <= 0f) return 0f;
            // Distance is floored at 0.1. Example: radius 1 at distance 1 gives 2·(π/4)/π = 0.5,
            // and width approaches 1 as the listener closes in.
            return Mathf.Clamp01(2f * Mathf.Atan2(radius, Mathf.Max(0.1f, dist)) / Mathf.PI);
        }
    }
}
