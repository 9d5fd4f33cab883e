using System.Collections.Generic;
using UnityEngine;

namespace ElmeLix;

// Classification of hit colliders, cached by the collider's instance id, which is stable
// for its life, so one table lookup replaces repeated component queries.
internal static class Solids
{
    /// <summary>
    /// When the table reaches this many entries it is emptied rather than trimmed. Later lookups
    /// rebuild their entries, so this costs time and never gives wrong results.
    /// </summary>
    private const int Cap = 65536;
    private static readonly Dictionary<int, Info> Table = new Dictionary<int, Info>(4096);
    internal static void Forget() { Table.Clear(); }

    internal sealed class Info
    {
        internal Collider C; internal Transform Root;
        internal bool Built, Structural, Tree, Ground, Wall, Static, AcousticProxy;
        internal float OpenFraction, Weight;   // area fraction through openings
        internal float Absorb, First = 1f, Cut = 22000f; // surface
        internal Heightmap Hm; internal Bounds Box;
        internal int BoxGen = -1;              // generation the box was measured at
    }
    internal static readonly int StaticSolid = LayerMask.NameToLayer("static_solid");
    private static readonly int PieceLayer = LayerMask.NameToLayer("piece");
    private static readonly int TerrainLayer = LayerMask.NameToLayer("terrain");

    internal static Info Of(in RaycastHit h)
    {
        // Null colliders are never cached, so each lookup for one goes back through Make and
        // returns null again.
        if (h.colliderInstanceID == 0) return null;                 // no collider behind the hit
        if (Table.TryGetValue(h.colliderInstanceID, out var s)) return s;
        return Make(h.colliderInstanceID, h.collider);
    }

    internal static Info Of(Collider c)
    {
        if (c == null) return null;
        int id = c.GetInstanceID();
        return Table.TryGetValue(id, out var s) ? s : Make(id, c);
    }

    internal static Bounds BoxOf(Info s)
    {
        // removing a window changes the wall under it without this collider's enabled
        // state changing, so its measured box would outlive the hole cut through it
        if (s.Static)
        {
            // A static box is measured again only when the door generation has moved on since the
            // last measurement.
            if (s.BoxGen != Occlusion.DoorGen && s.C != null)
            {
                s.Box = s.C.bounds;
                s.BoxGen = Occlusion.DoorGen;
            }
            return s.Box;
        }
        // Unity's null check is true once the collider is destroyed, so the last stored box is
        // returned after that.
        return s.C != null ? s.C.bounds : s.Box;
    }

    private static Info Make(int id, Collider c)
    {
        if (c == null) return null;
        if (Table.Count >= Cap) Table.Clear();   // cheap bound against a slow leak
        var s = new Info { C = c, Root = c.transform.root };
        int layer = c.gameObject.layer;
        s.Static = layer == PieceLayer || layer == StaticSolid || layer == TerrainLayer;
        s.Box = c.bounds;             // stable after load for building pieces
        s.BoxGen = Occlusion.DoorGen;
        var wnt = c.GetComponentInParent<WearNTear>();
        s.Built = wnt != null;
        s.Hm = c.GetComponentInParent<Heightmap>();
        s.Ground = s.Hm != null;
        var bb = s.Box.size;
        // Any side of at least 1.8 counts as wall-sized. For example, a box of 2 x 0.2 x 3
        // qualifies.
        bool wall = Mathf.Max(bb.x, Mathf.Max(bb.y, bb.z)) >= 1.8f;
        var piece = c.GetComponentInParent<Piece>();
        if (wnt != null)
        {
            s.OpenFraction = OpenPanelArea.Of(piece, c);
            s.AcousticProxy = s.OpenFraction > 0f;
        }
        if (piece == null)
            s.Structural = wall;
        else if (piece.m_category == Piece.PieceCategory.BuildingWorkbench ||
                 piece.m_category == Piece.PieceCategory.BuildingStonecutter)
            s.Structural = true;
        else if (piece.m_category == Piece.PieceCategory.Feasts)
            s.Structural = wall;
        else if (piece.m_category == Piece.PieceCategory.Misc ||
                 (int)piece.m_category >= 9)                   // categories beyond the named ones
        {
            if (wnt != null)
                s.Structural = wall && wnt.m_supports && piece.m_comfortGroup == Piece.ComfortGroup.None &&
                               c.GetComponentInParent<Ship>() == null;
        }
        // Only objects that are neither built nor ground are tested for tree parts.
        if (!s.Built && !s.Ground)
        {
            var d = c.GetComponentInParent<Destructible>();
            s.Tree = c.GetComponentInParent<TreeBase>() != null ||
                     c.GetComponentInParent<TreeLog>() != null ||
                     (d != null && d.m_destructibleType == DestructibleType.Tree);
        }
        // This runs after the category chain so that an opening panel forces Structural whatever
        // its category decided.
        if (s.AcousticProxy && wnt != null)
            s.Structural = true;
        // Classify and Absorption run last because they read Structural, Ground and Tree.
        Occlusion.Classify(s, wnt, layer);
        s.Absorb = Room.Absorption(c, piece, wnt, s.Structural, s.Ground, s.Tree);
        Table[id] = s;
        return s;
    }
}
