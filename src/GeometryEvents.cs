using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

// Anything that changes the shape of what sounds can hit cannot wait for the area around the listener to load:
// a wall built nearby has to be bothering a sound that is already playing.
//
// So these invalidate the cache itself. Terrain edits and broken rocks change a whole region in one go, so those
// invalidate everywhere rather than being measured. Everything else is checked against the distance from the
// listener first.

internal static class GeometryEvents
{
    /// <summary>
    /// Seconds between load checks.
    /// </summary>
    private const float Recheck = 0.25f;
    /// <summary>
    /// Seconds a held change may wait before it is applied anyway.
    /// </summary>
    private const float GiveUp = 15f;

    // How far a door's leaf turns, in degrees, before its change is announced.
    private const float SwingStep = 15f;

    // Many changes are announced at once while the world loads, so they are held and applied together.
    private static bool s_held;
    private static float s_heldSince;
    private static bool s_loaded = true;
    private static float s_loadedAt = -1;
    private static float s_nextCheck;

    // How long a door's leaf must stay still before it is taken to have settled.
    private const float SwingSettle = 0.2f;

    private static void Changed(Vector3 at, bool door, bool everywhere = false)
    {
        if (!Plugin.Enabled.Value) return;

        // Held while the listener's area is still loading, so a startup that announces the whole world in one
        // frame costs one check rather than throwing away everything being measured into and rebuilding it.
        // The pause is bounded, so a held change is applied even if the area never finishes loading.
        if (!s_held && AreaLoaded()) Apply(at, everywhere, door);
        else if (!s_held)
        {
            s_held = true;
            s_heldSince = Time.time;
        }
    }

    private static void Apply(Vector3 at, bool everywhere, bool door)
    {
        if (everywhere) Area.InvalidateAll();
        // Within 50 m of the listener (2500 squared).
        if (everywhere || (at - Hearing.At).sqrMagnitude <= 50f * 50f)
        {
            // This is the enclosure, so it goes for any world change near it, door or piece, and not only when
            // the listener happens to be outside.
            Room.Invalidate();
        }

        Occlusion.WorldChanged(at, everywhere, door);
        if (everywhere) Ocean.Invalidate();
    }

    // One answer per check, kept for the recheck interval, since the answer changes only when the position does.
    // s_loadedAt starts at -1 rather than Time.time, which is 0 during the main-menu scene load, so the first
    // position is looked up at once.
    private static bool AreaLoaded()
    {
        float now = Time.time;
        // Within the recheck interval of 0.25 s, the last answer is returned.
        if (now - s_loadedAt < Recheck) return s_loaded;

        s_loadedAt = now;
        s_loaded = AreaReady(Hearing.At);
        return s_loaded;
    }

    internal static bool AreaReady(Vector3 point)
    {
        ZNetScene? scene = ZNetScene.instance;
        // Without a world, everything counts as loaded, so changes are not held.
        if (scene == null || ZoneSystem.instance == null || ZDOMan.instance == null) return true;

        // The zone this is in and those around it: not ready while any object in them that should have an
        // instance lacks one.
        Vector2s zone = ZoneSystem.GetZone(point);
        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;

        AreaObjects.Clear();
        ZDOMan.instance.FindSectorObjects(
            zone,
            new SimulationDistance(1, 0, false),
            AreaObjects,
            null);

        bool ready = true;
        foreach (ZDO zdo in AreaObjects)
        {
            // Objects whose prefab is not valid are never instantiated, so they must not block
            // readiness.
            if (!PrefabValid(scene, zdo)) continue;
            if (scene.FindInstance(zdo) == null) { ready = false; break; }
        }
        // Emptied after use, so the shared list holds no objects between checks.
        AreaObjects.Clear();

        return ready;
    }

    private static readonly List<ZDO> AreaObjects = new();

    // IsPrefabZDOValid is looked up by name and bound once.
    private static readonly System.Func<ZNetScene, ZDO, bool> PrefabValid
        = AccessTools.MethodDelegate<System.Func<ZNetScene, ZDO, bool>>(
            AccessTools.Method(typeof(ZNetScene), "IsPrefabZDOValid"));

    // A door whose leaf is still turning, watched until it settles.
    private sealed class Swing
    {
        internal Door Door = null!;
        internal Transform Leaf = null!;
        internal Quaternion Checked;
        internal Quaternion Last;
        internal float Still;
    }

    private static readonly List<Swing> Swings = new(4);

    [HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
    private static class Built
    {
        private static void Postfix(Piece __instance)
        {
            Area.Invalidate(__instance.transform);
            Changed(__instance.transform.position, false);
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.OnDestroy))]
    private static class Removed
    {
        private static void Prefix(Piece __instance)
        {
            Area.Invalidate(__instance.transform);
            Changed(__instance.transform.position, false);
        }
    }

    [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.ApplyOperation))]
    private static class TerrainEdited
    {
        private static void Postfix(TerrainComp __instance)
        {
            // Terrain edits invalidate everywhere rather than near the edit.
            if (__instance != null) Changed(__instance.transform.position, false, true);
        }
    }

    // A rock losing part of its area changes the shape around it. The RPC runs on every client, so every
    // listener stops measuring the old shape.
    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_SetAreaHealth))]
    private static class MineRockAreaChanged
    {
        private static void Postfix(MineRock5 __instance)
        {
            if (__instance != null) Changed(__instance.transform.position, false, true);
        }
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.DestroyNow))]
    private static class SceneryDestroyed
    {
        // Prefixed rather than postfixed, because DestroyNow despawns its own object and a check of its position
        // afterwards finds nothing there. Its collider stays until the end of the frame, so the change is announced
        // once the object is gone (or two frames on, if it stays): rays cast now would still hit it.
        private static void Prefix(Destructible __instance)
        {
            if (__instance == null) return;
            Area.Invalidate(__instance.transform);
            Gone.Add((__instance.gameObject, __instance.transform.position, Time.frameCount));
        }
    }

    private static readonly List<(GameObject Object, Vector3 At, int Frame)> Gone = new(4);

    [HarmonyPatch(typeof(Door), nameof(Door.SetState))]
    private static class DoorChanged
    {
        // A door animates instead of being rebuilt, so its leaf is watched while it turns.
        private static void Postfix(Door __instance)
        {
            Area.Invalidate(__instance.transform);
            Changed(__instance.transform.position, true);
            Follow(__instance);
        }
    }

    private static void Follow(Door door)
    {
        Transform? leaf = null;
        foreach (Transform t in door.GetComponentsInChildren<Transform>(true))
        {
            // The leaf is the child named "door". A door without one is invalidated once here but
            // not watched.
            if (t != door.transform && t.name == "door") { leaf = t; break; }
        }
        if (leaf == null) return;

        foreach (Swing s in Swings)
        {
            // A repeated SetState on a door already being watched only restarts its settle timer.
            if (s.Door == door) { s.Still = Time.time; return; }
        }

        Swings.Add(new Swing { Door = door, Leaf = leaf, Checked = leaf.rotation, Last = leaf.rotation, Still = Time.time });
    }

    private static void StepSwings(float now)
    {
        for (int i = Swings.Count - 1; i >= 0; i--)
        {
            Swing s = Swings[i];
            if (s.Door == null || s.Leaf == null) { Swings.RemoveAt(i); continue; }

            Quaternion r = s.Leaf.rotation;
            // Turns under 0.1 degree do not count as movement.
            if (Quaternion.Angle(r, s.Last) > 0.1f) { s.Last = r; s.Still = now; }

            bool resting = now - s.Still > SwingSettle;
            float turned = Quaternion.Angle(r, s.Checked);
            // Announced every 15 degrees, and once more at rest if the leaf moved since the last
            // announcement. A 90 degree swing is announced about every 15 degrees of its turn.
            if (turned >= SwingStep || (resting && turned > 0.1f))
            {
                s.Checked = r;
                Area.Invalidate(s.Door.transform);
                Changed(s.Door.transform.position, true);
            }

            // Dropped after 0.2 s without movement.
            if (resting) Swings.RemoveAt(i);
        }
    }

    internal static void Step(float now)
    {
        if (Swings.Count > 0) StepSwings(now);
        for (int i = Gone.Count - 1; i >= 0; i--)
            if (Gone[i].Object == null || Gone[i].Frame + 1 < Time.frameCount) { Changed(Gone[i].At, false); Gone.RemoveAt(i); }
        if (!s_held || now < s_nextCheck) return;
        s_nextCheck = now + Recheck;

        // One that will not repeat must not leave its sounds held forever, so it is applied when the bound
        // runs out rather than dropped.
        if (AreaLoaded() || now - s_heldSince >= GiveUp) { s_held = false; Apply(Vector3.zero, true, true); }
    }
}
