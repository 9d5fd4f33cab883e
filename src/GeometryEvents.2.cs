using HarmonyLib;

namespace ElmeLix;

// Rooms change when things are built and torn down, not per frame. Events,
// rather than a timer that would sometimes run while the player is mid-swing
// with a hammer.
internal static class GeometryEvents
{
    [HarmonyPatch(typeof(Piece), "Awake")]
    static class Built
    {
        /// <summary>
        /// Every built piece invalidates, including those loaded with the world.
        /// </summary>
        static void Postfix() { if (Plugin.Enabled.Value) Room.Invalidate(); }
    }

    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    static class Removed
    {
        // Before it's gone, so the Y pass excludes it rather than clutters a
        // fresh cache whose timestamp says it's valid.
        static void Prefix() { if (Plugin.Enabled.Value) Room.Invalidate(); }
    }

    // Walls close and open.
    [HarmonyPatch(typeof(Door), "SetState")]
    static class DoorChanged
    {
        /// <summary>
        /// Runs after the state is set, so the next rebuild sees the new door position.
        /// </summary>
        static void Postfix() { if (Plugin.Enabled.Value) Room.Invalidate(); }
    }
}
