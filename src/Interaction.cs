using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

/// Where the player is when they touch something, so a world piece the player is standing in sounds as
/// part of that space.
internal static class Interaction
{
    internal struct Touch
    {
        internal Transform On;
        internal bool HasOn;

        /// The touched point: in the piece's own coordinates when there is a piece, so that where it is
        /// is still its own after it has moved.
        internal Vector3 At;
        internal float Reach;

        /// <summary>
        /// False once the touched piece has been destroyed, since a stored local point means
        /// nothing without it; otherwise compares the point against Hearing.At.
        /// </summary>
        internal bool Now(out Vector3 at)
        {
            at = At;
            if (HasOn)
            {
                // Unity's overloaded null, which is also true for a destroyed object.
                if (On == null) return false;
                at = On.TransformPoint(At);
            }
            return (at - Hearing.At).sqrMagnitude <= Reach * Reach;
        }
    }

    private static Touch s_touch;
    private static bool s_any;
    private static int s_acting;
    private static bool s_building;

    // Set once an interaction animation has played since the current use began.
    private static bool s_done;

    /// A piece played its own sound, so its own piece hearing may now apply.
    internal static bool Acting => s_acting > 0;

    internal static Touch Last => s_touch;

    private static readonly AccessTools.FieldRef<Player, int> InteractMask = AccessTools.FieldRefAccess<Player, int>("m_interactMask");
    private static readonly AccessTools.FieldRef<Player, int> RemoveMask = AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");
    private static readonly AccessTools.FieldRef<Player, GameObject> Marker = AccessTools.FieldRefAccess<Player, GameObject>("m_placementMarkerInstance");
    private static readonly RaycastHit[] Hits = new RaycastHit[16];

    private static void Used(Transform owner, Vector3 touched)
    {
        var me = Player.m_localPlayer;
        // With no piece the point stays in world coordinates.
        s_touch = new Touch { On = owner, HasOn = owner != null, At = owner != null ? owner.InverseTransformPoint(touched) : touched,
            Reach = me == null ? 0f : Mathf.Max(Reach(me), Vector3.Distance(me.GetEyePoint(), touched)) };
        s_any = true;
    }

    // The player's reach for the current kind of use: building or interacting.
    private static float Reach(Player p) => s_building ? p.m_maxPlaceDistance : p.m_maxInteractDistance;

    /// Where the player's own ray actually stopped, so a slanted grab reaches as far as the hit.
    private static Vector3 Aim(Player p, int mask, Vector3 fallback)
    {
        var cam = GameCamera.instance;
        if (cam == null) return fallback;
        // Hits beyond the 16-slot buffer are dropped, and the results come unsorted, so the loop
        // keeps the nearest.
        int n = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward, Hits, 50f, mask);
        float best = float.MaxValue;
        Vector3 at = fallback;
        for (int i = 0; i < n; i++)
        {
            var c = Hits[i].collider;
            // The player's own body would otherwise stop the ray first.
            if (c == null || (c.attachedRigidbody != null && c.attachedRigidbody.gameObject == p.gameObject)) continue;
            if (Hits[i].distance < best) { best = Hits[i].distance; at = Hits[i].point; }
        }
        return at;
    }

    private static void Used(Player p, GameObject go, int mask)
    {
        if (go == null) return;
        Used(Owner(go), Aim(p, mask, go.transform.position));
    }

    // Only something the player can interact with counts as a touch.
    private static bool Usable(GameObject go) => go != null && go.GetComponentInParent<Interactable>() != null;

    /// The networked piece that owns the touched object when it has a shape, else the interactable or
    /// the object itself.
    private static Transform Owner(GameObject go)
    {
        var nv = go.GetComponentInParent<ZNetView>();
        if (nv != null && Area.CenterOf(nv.transform, out var _)) return nv.transform;
        return (go.GetComponentInParent<Interactable>() as Component)?.transform ?? go.transform;
    }

    internal static bool From(Transform sound, AcousticFilter f)
    {
        // Nothing counts before the first touch or after the touched object is gone.
        if (!s_any || s_touch.On == null) return false;
        if (sound != null && sound.IsChildOf(s_touch.On)) return true;
        // A sound placed elsewhere still counts when its filter's shape lives under the touched
        // object.
        return f != null && f.ShapeRoot != null && f.ShapeRoot.IsChildOf(s_touch.On);
    }

    /// Whether a point is within what the player could itself have touched from here now, so a hit kept
    /// for a touch that is out of reach is not used while standing somewhere else.
    internal static bool Near(Vector3 at)
    {
        var me = Player.m_localPlayer;
        if (me == null) return false;
        // Plain reach, not the widened one kept with a touch.
        float r = Reach(me);
        return (at - me.GetEyePoint()).sqrMagnitude <= r * r;
    }

    private static bool Mine(Humanoid h) => h != null && h == (Humanoid)Player.m_localPlayer;

    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    private static class Use
    {
        private static void Prefix(Player __instance, GameObject go, out bool __state)
        {
            // Only counted uses set the state, so the finalizer never lowers s_acting for a call
            // it did not raise.
            __state = Mine(__instance) && Usable(go);
            if (!__state) return;
            // Interact reach, not build reach, applies from here on.
            s_building = false;
            Used(__instance, go, InteractMask(__instance));
            s_acting++;
        }

        private static void Finalizer(bool __state)
        {
            if (__state) s_acting--;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    private static class UseOn
    {
        internal struct Before
        {
            internal bool On, Any, Building, Done;
            internal Touch Touch;
        }

        private static void Prefix(Humanoid __instance, bool fromInventoryGui, out Before __state)
        {
            // Default state means nothing to undo; inventory use is not aimed at anything.
            __state = default;
            if (fromInventoryGui || !Mine(__instance)) return;
            var me = (Player)__instance;
            var go = me.GetHoverObject();
            if (!Usable(go)) return;
            // Snapshot taken before anything changes so the finalizer can restore it.
            __state = new Before { On = true, Any = s_any, Building = s_building, Done = s_done, Touch = s_touch };
            s_building = false;
            s_done = false;
            Used(me, go, InteractMask(me));
            s_acting++;
        }

        private static void Finalizer(Before __state)
        {
            if (!__state.On) return;
            s_acting--;
            // Unless the use played an interaction animation, the touch before it is put back.
            if (!s_done)
            {
                s_any = __state.Any;
                s_building = __state.Building;
                s_touch = __state.Touch;
            }
            // Restored in every case, so an animation inside this use does not mark the next one.
            s_done = __state.Done;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DoInteractAnimation))]
    private static class Animated
    {
        private static void Postfix() { s_done = true; }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class Place
    {
        private static readonly Collider[] Near = new Collider[32];

        private static void Prefix(Player __instance, Vector3 pos, out bool __state)
        {
            __state = Mine(__instance);
            if (!__state) return;
            // The piece does not exist yet, so only a world point is kept.
            s_building = true;
            var marker = Marker(__instance);
            // The visible marker is where the player aimed; pos is used when it is hidden.
            var at = marker != null && marker.activeSelf ? marker.transform.position : pos;
            Used(null, at);
            s_acting++;
        }

        private static void Postfix(Player __instance, Vector3 pos)
        {
            if (!Mine(__instance)) return;
            // Runs only after placing succeeded; finds the new piece whose network object sits at
            // pos within 0.01.
            int n = Physics.OverlapSphereNonAlloc(pos, 0.25f, Near, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var nv = Near[i] != null ? Near[i].GetComponentInParent<ZNetView>() : null;
                if (nv != null && (nv.transform.position - pos).sqrMagnitude < 0.0001f)
                {
                    // s_touch.At is still in world coordinates here, so the touch is re-anchored
                    // into the new piece's space.
                    Used(nv.transform, s_touch.At);
                    return;
                }
            }
        }

        private static void Finalizer(bool __state)
        {
            if (__state) s_acting--;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    private static class Remove
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = Mine(__instance);
            if (!__state) return;
            s_building = true;
            // The eye point stands in when the ray hits nothing.
            Used(null, Aim(__instance, RemoveMask(__instance), __instance.GetEyePoint()));
            s_acting++;
        }

        private static void Finalizer(bool __state)
        {
            if (__state) s_acting--;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    private static class Fix
    {
        private static void Prefix(Player __instance, Piece repairPiece, out bool __state)
        {
            __state = Mine(__instance);
            if (!__state) return;
            s_building = true;
            // Without a piece the earlier touch is kept, though the use is still counted.
            if (repairPiece != null) Used(__instance, repairPiece.gameObject, RemoveMask(__instance));
            s_acting++;
        }

        private static void Finalizer(bool __state)
        {
            if (__state) s_acting--;
        }
    }
}
