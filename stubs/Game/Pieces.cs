// Stand-in for the game's own build pieces and their parts (Piece, WearNTear, Door, Container, stations,
// TeleportWorld, ShieldGenerator ...), written from the plug-in's callers: the game's assembly is not on
// this machine.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Gives build pieces and their parts only the state and effects the plug-in's callers touch. Doors
/// and containers change state only on a tap, since a hold is refused, and play their open or close
/// EffectList only when the state actually changes. ShieldGenerator keeps a static list of live
/// generators and treats each as a sphere of m_radius. TeleportWorld follows its ZDO's Portal
/// connection to the exit ZDO and places the player one metre up and m_exitDistance in front of it.
/// </summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, BuildingWorkbench, BuildingStonecutter, Feasts }
    public enum ComfortGroup { None, Bed, Banner, Carpet }

    public PieceCategory m_category;
    public ComfortGroup m_comfortGroup;
    public EffectList m_placeEffect = new EffectList();

    /// <summary>
    /// Empty in this stub, unlike the game's Piece, whose Awake registers the piece among the live
    /// pieces.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, Grausten, Flametal }

    public MaterialType m_materialType;
    public bool m_supports = true;
    public EffectList m_destroyedEffect = new EffectList();

    private float m_healthPercentage = 1f;

    // Back to full health; false when there was nothing to repair.
    public bool Repair()
    {
        if (m_healthPercentage >= 1f) return false;
        m_healthPercentage = 1f;
        return true;
    }
}

public class Door : MonoBehaviour, Interactable
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    // 0 closed; 1 or -1 open away from or towards the one who opened it.
    private int m_state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(int state)
    {
        if (m_state == state) return;
        m_state = state;
        (state == 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        SetState(m_state != 0 ? 0 : transform.InverseTransformPoint(user.transform.position).z < 0f ? 1 : -1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Container : MonoBehaviour, Interactable
{
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse) return;
        m_inUse = inUse;
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        SetInUse(!m_inUse);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class CraftingStation : MonoBehaviour
{
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_craftItemDoneFailEffects = new EffectList();
}

// A lever or slot a station is fed through.
public class Switch : MonoBehaviour { }

public class Smelter : MonoBehaviour
{
    public Switch m_addOreSwitch, m_addWoodSwitch;
    public Transform m_outputPoint;
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
}

public class Fermenter : MonoBehaviour
{
    public Switch m_addSwitch;
    public Transform m_outputPoint;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
}

public class CookingStation : MonoBehaviour
{
    public Switch m_addFuelSwitch;
    public EffectList m_fuelAddedEffects = new EffectList();
}

public class Incinerator : MonoBehaviour
{
    public Animator m_leverAnim;
    public EffectList m_leverEffects = new EffectList();
}

public class Turret : MonoBehaviour
{
    public GameObject m_eye;
}

public class Ship : MonoBehaviour
{
    public GameObject m_sailObject;
    public EffectList m_changeSailPosEffect = new EffectList();
}

// Marker components the plug-in looks for by type.
public class Fireplace : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class MapTable : MonoBehaviour { }
public class Feast : MonoBehaviour { }

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> s_generators = new List<ShieldGenerator>();

    public float m_radius = 10f;

    private void Awake() => s_generators.Add(this);
    private void OnDestroy() => s_generators.Remove(this);

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator g in s_generators)
            if (g != null && (g.transform.position - point).sqrMagnitude <= g.m_radius * g.m_radius) return true;
        return false;
    }
}

// A portal: its ZDO is connected to the exit portal's ZDO.
public class TeleportWorld : MonoBehaviour
{
    public EffectFade m_target_found;
    public float m_exitDistance = 1f;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_target_found != null) m_target_found.SetActive(Target() != null);
    }

    private ZDO Target()
    {
        if (m_nview == null || !m_nview.IsValid() || ZDOMan.instance == null) return null;
        return ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
    }

    // Sends the player out in front of the exit portal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO exit = Target();
        if (exit == null || player == null) return;
        Quaternion rot = exit.GetRotation();
        player.TeleportTo(exit.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}
