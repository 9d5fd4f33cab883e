// Stand-in for the game's own world types (ZoneSystem, Heightmap, terrain edits, liquids, locations, dungeons,
// trees, rocks and destructibles), written from the plug-in's callers: the game's assembly is not on this
// machine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 65537 ^ y;
}

// The world in square zones of 64 m, centred on multiples of 64; a zone counts as loaded once terrain covers it.
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full }

    private const float ZoneSize = 64f;

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);

    public bool IsZoneLoaded(Vector2s zone) => Heightmap.FindHeightmap(GetZonePos(zone)) != null;

    // The terrain height, or 0 where there is no terrain.
    public float GetGroundHeight(Vector3 p) => Heightmap.GetHeight(p, out float h) ? h : 0f;
}

// A square terrain tile centred on its transform: a grid of (m_width + 1)² heights (relative to the
// transform) and paint colours, m_scale metres apart, in one biome.
public class Heightmap : MonoBehaviour
{
    public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;

    private float[] m_heights;
    private Color[] m_paintMask;

    private void Awake()
    {
        m_heights = new float[(m_width + 1) * (m_width + 1)];
        s_heightmaps.Add(this);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm == null) continue;
            Vector3 d = point - hm.transform.position;
            float half = hm.m_width * hm.m_scale / 2f;
            if (Mathf.Abs(d.x) <= half && Mathf.Abs(d.z) <= half) return hm;
        }
        return null;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        height = 0f;
        if (hm == null) return false;
        height = hm.transform.position.y + hm.Sample(worldPos);
        return true;
    }

    public Color[] GetPaintMask() => m_paintMask;

    public Color GetPaintMask(Vector3 point)
    {
        if (m_paintMask == null) throw new InvalidOperationException("no paint mask");
        Grid(point, out int x, out int z, out float fx, out float fz);
        return m_paintMask[(z + Mathf.RoundToInt(fz)) * (m_width + 1) + x + Mathf.RoundToInt(fx)];
    }

    // Under water by more than oceanLevel counts as ocean when waterAlwaysOcean is set.
    public Biome GetBiome(Vector3 point, float oceanLevel, bool waterAlwaysOcean)
    {
        if (waterAlwaysOcean && ZoneSystem.instance != null && GetHeight(point, out float h)
            && h < ZoneSystem.instance.m_waterLevel - oceanLevel) return Biome.Ocean;
        return m_biome;
    }

    // Lifts the ground within radius of center to at least center.y + delta.
    internal void Raise(Vector3 center, float radius, float delta)
    {
        float top = center.y + delta - transform.position.y;
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 p = transform.position + new Vector3((x - m_width / 2f) * m_scale, 0f, (z - m_width / 2f) * m_scale);
                p.y = center.y;
                int i = z * (m_width + 1) + x;
                if ((p - center).sqrMagnitude <= radius * radius) m_heights[i] = Mathf.Max(m_heights[i], top);
            }
    }

    private void Grid(Vector3 point, out int x, out int z, out float fx, out float fz)
    {
        Vector3 d = point - transform.position;
        float gx = Mathf.Clamp(d.x / m_scale + m_width / 2f, 0f, m_width), gz = Mathf.Clamp(d.z / m_scale + m_width / 2f, 0f, m_width);
        x = Mathf.Min(Mathf.FloorToInt(gx), m_width - 1);
        z = Mathf.Min(Mathf.FloorToInt(gz), m_width - 1);
        fx = gx - x;
        fz = gz - z;
    }

    // Bilinear sample of the heights at a world point.
    private float Sample(Vector3 point)
    {
        Grid(point, out int x, out int z, out float fx, out float fz);
        int w = m_width + 1;
        float a = Mathf.Lerp(m_heights[z * w + x], m_heights[z * w + x + 1], fx);
        float b = Mathf.Lerp(m_heights[(z + 1) * w + x], m_heights[(z + 1) * w + x + 1], fx);
        return Mathf.Lerp(a, b, fz);
    }
}

// The record of terrain edits on the heightmap beside it.
public class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;

    private void Awake() => m_hmap = GetComponent<Heightmap>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOperation(TerrainOp modifier)
    {
        if (m_hmap == null || modifier == null) return;
        TerrainOp.Settings s = modifier.m_settings;
        if (s.m_raise) m_hmap.Raise(modifier.transform.position, s.m_raiseRadius, s.m_raiseDelta);
    }
}

// A terrain edit placed by the player (raising ground, for one).
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnPlaced()
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        TerrainComp comp = hm != null ? hm.GetComponent<TerrainComp>() : null;
        if (comp != null) comp.ApplyOperation(this);
        m_onPlacedEffect.Create(transform.position, Quaternion.identity);
    }
}

public enum LiquidType { Tar, All }

public class Floating : MonoBehaviour
{
    // The sea surface (this stand-in has no tar); far below anything when there is no world.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
        => type != LiquidType.Tar && ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Location : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Room : MonoBehaviour { }
public class RoomConnection : MonoBehaviour { }

public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public Room m_room;
    }
}

public class DungeonGenerator : MonoBehaviour
{
    // Places a copy of the room's prefab under the dungeon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Room PlaceRoom(DungeonDB.RoomData roomData, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        if (roomData == null || roomData.m_room == null) return null;
        return Instantiate(roomData.m_room.gameObject, pos, rot, transform).GetComponent<Room>();
    }
}

public class TreeBase : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
}

// A felled trunk.
public class TreeLog : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public enum DestructibleType { Tree = 1 }

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType;
    public EffectList m_destroyedEffect = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyNow()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

// A rock in parts: each child collider is an area that is hidden once its health runs out.
public class MineRock5 : MonoBehaviour
{
    private readonly List<Collider> m_hitAreas = new List<Collider>();

    private void Awake() => m_hitAreas.AddRange(GetComponentsInChildren<Collider>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetAreaHealth(long sender, int index, float health)
    {
        if (index < 0 || index >= m_hitAreas.Count || m_hitAreas[index] == null) return;
        m_hitAreas[index].gameObject.SetActive(health > 0f);
    }
}
