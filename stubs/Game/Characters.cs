// Stand-in for the game's own characters, items and AI (Character, Humanoid, Player, BaseAI, VisEquipment,
// ItemDrop, Attack ...), written from the plug-in's callers: the game's assembly is not on this machine.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Something a character can interact with, or use an item on.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public Transform m_eye;
    public float m_health = 25f;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position;
    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    public EffectList m_equipEffects = new EffectList();
    public EffectList m_unequipEffects = new EffectList();
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();

    private Attack m_currentAttack;
    protected ItemDrop.ItemData m_rightItem, m_leftItem;
    protected readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    public virtual GameObject GetHoverObject() => null;

    // Shields go to the left hand, everything else to the right; the item is shown in that hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        bool left = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        if (left) m_leftItem = item; else m_rightItem = item;
        item.m_equipped = true;
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis != null) vis.SetItem(!left, item);
        if (triggerEquipEffects) m_equipEffects.Create(transform.position, transform.rotation);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || (item != m_rightItem && item != m_leftItem)) return;
        bool right = item == m_rightItem;
        if (right) m_rightItem = null; else m_leftItem = null;
        item.m_equipped = false;
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis != null) vis.SetItem(right, null);
        if (triggerEquipEffects) m_unequipEffects.Create(transform.position, transform.rotation);
    }

    // Uses the item on what is hovered when it takes it; otherwise equips or unequips it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hover = fromInventoryGui ? null : GetHoverObject();
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && item != null && target.UseItem(this, item))
        {
            DoInteractAnimation(hover);
            return;
        }
        if (item == null) return;
        if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        m_inventory.Add(drop.m_itemData);
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        Destroy(go);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Remove(item)) return false;
        if (item.m_equipped) UnequipItem(item, false);
        if (item.m_dropPrefab != null)
            Instantiate(item.m_dropPrefab, transform.position + transform.forward + Vector3.up, transform.rotation)
                .GetComponent<ItemDrop>().m_itemData = item;
        m_dropEffects.Create(transform.position, Quaternion.identity);
        return true;
    }

    // Turns to face what is being interacted with.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractAnimation(GameObject target)
    {
        if (target == null) return;
        Vector3 dir = target.transform.position - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public EffectList m_skillLevelupEffects = new EffectList();
    public EffectList m_adrenalinePopEffects = new EffectList();
    public EffectList m_perfectDodgeEffects = new EffectList();

    private int m_interactMask, m_removeRayMask;
    private GameObject m_placementMarkerInstance;
    private GameObject m_hovering;
    private CraftingStation m_currentStation;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = m_removeRayMask | LayerMask.GetMask("character");
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        UpdateHover();
        UpdateTeleport(Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool IsTeleporting() => m_teleporting;

    // What the camera looks at within interact reach.
    private void UpdateHover()
    {
        m_hovering = null;
        GameCamera cam = GameCamera.instance;
        if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f, m_interactMask)
            && hit.collider != null && Vector3.Distance(GetEyePoint(), hit.point) <= m_maxInteractDistance)
            m_hovering = hit.collider.gameObject;
    }

    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
    }

    // The player arrives two seconds after the teleport began.
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go != null ? go.GetComponentInParent<Interactable>() : null;
        if (target != null && target.Interact(this, hold, alt)) DoInteractAnimation(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null) return false;
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<Piece>().m_placeEffect.Create(pos, rot, go.transform);
        foreach (TerrainOp op in go.GetComponentsInChildren<TerrainOp>()) op.OnPlaced();
        return true;
    }

    // Removes the piece the camera looks at within build reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        GameCamera cam = GameCamera.instance;
        if (cam == null || !Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f, m_removeRayMask)
            || hit.collider == null || Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null) return false;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.m_destroyedEffect.Create(piece.transform.position, piece.transform.rotation);
        Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(Piece repairPiece)
    {
        WearNTear wnt = repairPiece != null ? repairPiece.GetComponent<WearNTear>() : null;
        if (wnt == null || !wnt.Repair()) return;
        repairPiece.m_placeEffect.Create(repairPiece.transform.position, repairPiece.transform.rotation);
    }
}

// The character's attach points; the items in the hands are shown as instances under them.
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand, m_rightHand, m_helmet;
    public Transform m_backShield, m_backMelee, m_backTwohandedMelee, m_backBow, m_backTool, m_backAtgeir;

    private GameObject m_rightItemInstance, m_leftItemInstance;

    internal void SetItem(bool right, ItemDrop.ItemData item)
    {
        GameObject shown = right ? m_rightItemInstance : m_leftItemInstance;
        if (shown != null) Destroy(shown);
        Transform hand = right ? m_rightHand : m_leftHand;
        shown = item != null && item.m_dropPrefab != null && hand != null ? Instantiate(item.m_dropPrefab, hand, false) : null;
        if (right) m_rightItemInstance = shown; else m_leftItemInstance = shown;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Bow, Shield, TwoHandedWeapon, Torch, Tool, Attach_Atgeir, TwoHandedWeaponLeft }

        public class SharedData
        {
            public ItemType m_itemType;
            public ItemType m_attachOverride;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_buildEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public GameObject m_dropPrefab;
    }
}

// One swing of a weapon.
public class Attack
{
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();

    /// <summary>
    /// Nothing in this stub assigns this field, so GetWeapon always gives null. The game's Attack
    /// holds the weapon that makes the swing.
    /// </summary>
    private ItemDrop.ItemData m_weapon;

    public ItemDrop.ItemData GetWeapon() => m_weapon;
}

public class BaseAI : MonoBehaviour
{
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;

    private float m_idleSoundTimer;
    private bool m_alerted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoIdleSound(float dt)
    {
        m_idleSoundTimer += dt;
        if (m_idleSoundTimer < m_idleSoundInterval) return;
        m_idleSoundTimer = 0f;
        if (Random.value <= m_idleSoundChance) m_idleSound.Create(transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }
}

public class MonsterAI : BaseAI
{
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();
}

// Marker components the plug-in looks for by type.
public class Ragdoll : MonoBehaviour { }
/// <summary>
/// These types have empty bodies here, so finding them by type is all they support. The game's
/// Trader, NpcTalk, RandomSpeak and Odin components carry fields and behaviour of their own.
/// </summary>
public class Trader : MonoBehaviour { }
public class NpcTalk : MonoBehaviour { }
public class RandomSpeak : MonoBehaviour { }
public class Odin : MonoBehaviour { }
