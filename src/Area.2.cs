using System.Collections.Generic;
using UnityEngine;
namespace ElmeLix
{
    // The extent a sound's emitting object occupies, so the path can be
    // judged against its size rather than a single point. It is answered by
    // ONE cached search over the sound's own emitting object: its capsule,
    // its colliders, or its lights.
    static class Area
    {
        // Half-width cap in each axis: larger volumes are not treated as an
        // emitter shape.
        const float Biggest = 4f;
        static readonly Dictionary<int, Shape> Shapes = new Dictionary<int, Shape>();
        struct Shape { public Vector3 Center, Half; public bool Valid; }

        // Measure and remember once per listed sound.
        internal static void Measure(AcousticFilter f, Transform sound)
        {
            if (f.AreaKnown) return;
            f.AreaKnown = true;
            // parentless sounds have no owning body unless one was given.
            Transform owner = f.ShapeRoot != null ? f.ShapeRoot
                : sound.parent != null ? sound.root
                : null;
            if (owner == null) return;
            int id = owner.GetInstanceID();
            // The cache is keyed by instance id, so one measurement serves every sound on the same
            // owner.
            if (!Shapes.TryGetValue(id, out Shape s))
            {
                // Cap the map with an occasional flush, and keep no
                // UnityEngine.Object key.
                if (Shapes.Count > 8192) Shapes.Clear();
                s = Of(owner);
                Shapes[id] = s;
            }
            Voice(sound, owner);
            if (!s.Valid) return;
            f.ShapeRoot = owner;
            f.ShapeCenter = s.Center;
            f.ShapeHalf = s.Half;
            // circumscribing radius = widest reach, so no extent is hidden
            f.AreaRadius = Mathf.Max(s.Half.x, s.Half.z);
        }

        static void Voice(Transform sound, Transform owner)
        {
            if (sound.parent == null || !sound.IsChildOf(owner)) return;
            // Characters keep their authored sound position.
            if (owner.GetComponent<Character>() != null) return;
            if (owner.GetComponent<Fireplace>() == null)
            {
                // A sound sitting on the owner's pivot moves to the centre
                // of its shape.
                if ((sound.position - owner.position).sqrMagnitude < 0.0001f && CenterOf(owner, out Vector3 c))
                    sound.position = c;
                return;
            }
            // A fireplace sounds from its nearest enabled light.
            Light best = null; float bd = float.MaxValue;
            foreach (var l in owner.GetComponentsInChildren<Light>(false))
            {
                if (l == null || !l.enabled) continue;
                float d = (l.transform.position - sound.position).sqrMagnitude;
                if (d < bd) { bd = d; best = l; }
            }
            if (best != null) sound.position = best.transform.position;
        }

        // The top of the owner's shape.
        internal static bool TopOf(Transform owner, out Vector3 top)
        {
            top = default;
            if (!Cached(owner, out Shape s)) return false;
            top = owner.TransformPoint(s.Center) + Vector3.up * s.Half.y;
            return true;
        }

        // The centre of the owner's shape.
        internal static bool CenterOf(Transform owner, out Vector3 at)
        {
            at = default;
            if (!Cached(owner, out Shape s)) return false;
            at = owner.TransformPoint(s.Center);
            return true;
        }

        // The enabled light nearest to the owner's centre (or pivot).
        internal static bool FlameOf(Transform owner, out Vector3 at)
        {
            bool has = CenterOf(owner, out at);
            Vector3 p = has ? at : owner.position;
            float best = float.MaxValue;
            foreach (var l in owner.GetComponentsInChildren<Light>(false))
            {
                if (l == null || !l.enabled) continue;
                float d = (l.transform.position - p).sqrMagnitude;
                if (d < best) { best = d; at = l.transform.position; has = true; }
            }
            return has;
        }

        static bool Cached(Transform owner, out Shape s)
        {
            s = default;
            if (owner == null) return false;
            int id = owner.GetInstanceID();
            if (!Shapes.TryGetValue(id, out s))
            {
                if (Shapes.Count > 8192) Shapes.Clear();
                s = Of(owner);
                // Invalid shapes are stored too, so an oversized or colliderless owner is not
                // searched again.
                Shapes[id] = s; // cache the null too
            }
            return s.Valid;
        }

        // A character's capsule, else its colliders combined.
        static Shape Of(Transform owner)
        {
            var b = new Bounds();
            bool has = false;
            if (owner.GetComponent<Character>() != null)
            {
                var cap = owner.GetComponent<CapsuleCollider>();
                if (cap != null && cap.enabled)
                {
                    Bounds cb = cap.bounds;
                    Vector3 cx = cb.extents;
                    // Any axis past 4 m half-width rejects the whole shape, not only that axis.
                    if (cx.x > Biggest || cx.y > Biggest || cx.z > Biggest) return default;
                    return new Shape { Center = owner.InverseTransformPoint(cb.center), Half = cx, Valid = true };
                }
            }
            foreach (var c in owner.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (!has) { b = c.bounds; has = true; }
                else b.Encapsulate(c.bounds);
            }
            if (!has) return default;
            Vector3 h = b.extents;
            if (h.x > Biggest || h.y > Biggest || h.z > Biggest) return default;
            return new Shape { Center = owner.InverseTransformPoint(b.center), Half = h, Valid = true };
        }

        // Fraction of a half-turn that a body of the given radius subtends
        // at the given distance.
        internal static float WidthAt(float radius, float dist)
        {
            // Example: radius 1 at distance 1 gives 2 * 45 deg / 180 deg = 0.5. Distance is
            // floored at 0.1 m so a source on the listener does not give 1 by accident.
            return radius <= 0f ? 0f : Mathf.Clamp01(2f * Mathf.Atan2(radius, Mathf.Max(0.1f, dist)) / Mathf.PI);
        }
    }
}
