// Stand-in for the game's own network object types (ZNetView, ZNetScene, ZDO, ZDOID, ZDOMan ...), written
// from the plug-in's callers: the game's assembly is not on this machine. One local session, no peers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType { Portal }
}

// A networked object's shared record: where it is, what prefab it is, what it is connected to.
public class ZDO
{
    public ZDOID m_uid;
    private readonly Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly int m_prefab;
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; m_position = position; m_prefab = prefab; }

    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetPrefab() => m_prefab;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

// How many zones around a sector are simulated, and how many more hold distant objects.
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_loadDistant;
    public SimulationDistance(int area, int distantArea, bool loadDistant) { m_area = area; m_distantArea = distantArea; m_loadDistant = loadDistant; }
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Objects within m_area zones of the sector; those further out, up to m_distantArea more, in the distant list.
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s s = zdo.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= distance.m_area) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && distance.m_loadDistant && d <= distance.m_area + distance.m_distantArea)
                distantSectorObjects.Add(zdo);
        }
    }
}

// Ties a scene object to its ZDO, made when the object wakes (while a ZDOMan exists).
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabHash(gameObject.name));
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

// The registry of network prefabs (by name hash) and of the live object of each ZDO.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[PrefabHash(prefab.name)] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    // A stable hash of the prefab name; clones hash as their prefab.
    internal static int PrefabHash(string name)
    {
        if (name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - 7);
        int h = -2128831035;
        foreach (char c in name) h = (h ^ c) * 16777619;
        return h;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        return view != null ? view.gameObject : null;
    }

    private bool IsPrefabZDOValid(ZDO zdo) => m_namedPrefabs.ContainsKey(zdo.GetPrefab());
}
