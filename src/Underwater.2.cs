using UnityEngine;

namespace ElmeLix;

// One low-pass over the whole listener (the camera), and one piece of
// information: the listener's head breaks the water. That's it, and it's
// enough. Voices that are under water get a localized lowpass of their own.
internal static class Underwater
{
    internal const float Gain    = 0.45f; // deliberately restrained
    internal const float Cutoff  = 400f;

    const float Fade = 3f;
    static float s_amount;
    internal static bool ListenerBelow;

    // Above this the surface is usually Z_vfx_water and re-filtering the
    // whole world on it makes the sound flutter. Bodies of water give a
    // height and don't need that compromise.
    static bool High(Vector3 p) =>
        ZoneSystem.instance != null && p.y > ZoneSystem.instance.m_waterLevel + 4f;

    // Only meaningful for bodies of liquid. Z_vfx_water is excluded.
    internal static bool Below(Vector3 p) =>
        !High(p) && Floating.GetLiquidLevel(p, 1f, LiquidType.All) > p.y + 0.05f;

    // If the listener's head is below the surface, no voice is muffled by it
    // here. If it's above and the source is under, muffle.
    //
    // A CHARACTER'S POSITION IS AT THE FEET, so a source that belongs to a
    // character, or sits near one, is tested at the top of that character's
    // capsule instead of where the source is. The horizontal test is what
    // separates one character from another, and vertically the search
    // accepts characters within three metres of the source.
    internal static bool Muffles(Vector3 p, Transform source)
    {
        // The 0.3 m margin here is looser than Below's 0.05, so a source just under a ripple is
        // not muffled at all.
        if (ListenerBelow || High(p) || Floating.GetLiquidLevel(p, 1f, LiquidType.All) <= p.y + .3f) return false;
        var c = source != null ? source.GetComponentInParent<Character>() : null;
        if (c == null) c = CharacterAt(p);
        if (c == null) return true;
        // Top of the capsule, or a metre above the pivot without one.
        var cc = c.GetComponent<CapsuleCollider>();
        var head = c.transform.position + Vector3.up;
        if (cc != null) { var b = cc.bounds; head = new Vector3(b.center.x, b.max.y, b.center.z); }
        return Floating.GetLiquidLevel(head, 1f, LiquidType.All) > head.y + .05f;
    }

    static Character CharacterAt(Vector3 p)
    {
        // Only characters within 2.5 m horizontally count; distances stay squared to avoid a
        // square root per character.
        Character best = null; var d = 2.5f * 2.5f;
        foreach (var ch in Character.GetAllCharacters())
        {
            if (ch == null) continue;
            var q = ch.transform.position - p;
            // Characters more than three metres above or below the source are never picked,
            // however close horizontally.
            if (Mathf.Abs(q.y) > 3f) continue;
            q.y = 0; var m = q.sqrMagnitude;
            if (m < d) { d = m; best = ch; }
        }
        return best;
    }

    internal static void Update(Vector3 listener, float dt)
    {
        ListenerBelow = Below(listener);

        // Fade of 3 per second takes the muffle from none to full in about a third of a second,
        // whichever way the head moves.
        s_amount = Mathf.MoveTowards(s_amount, ListenerBelow ? 1f : 0f, Fade * dt);

        // Cutoff moves on a log scale, so halfway (amount 0.5) gives about 2966 Hz, the geometric
        // mean of 22000 and 400, not the arithmetic midpoint.
        AcousticFilter.SetGlobal(Mathf.Lerp(1f, Gain, s_amount),
                                 Mathf.Exp(Mathf.Lerp(Mathf.Log(22000f), Mathf.Log(Cutoff), s_amount)),
                                 s_amount > .001f);
    }

    // Scene changes destroy the globals but not this class.
    internal static void Reset()
    {
        s_amount = 0f;
        ListenerBelow = false;
        // Restores the unfiltered state directly instead of waiting for the fade.
        AcousticFilter.SetGlobal(1f, 22000f, false);
    }

    internal static string Summary() => $"camera under water {s_amount:P0}";
}
