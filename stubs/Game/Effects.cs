// Stand-in for the game's own effect types (EffectList, TimedDestruction, FootStep, AnimationEffect, Utils),
// written from the plug-in's callers: the game's assembly is not on this machine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

// A list of prefabs (sounds, particles) spawned together at one spot.
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData d in m_effectPrefabs)
        {
            if (d == null || !d.m_enabled || d.m_prefab == null || (variant >= 0 && d.m_variant >= 0 && d.m_variant != variant)) continue;
            Quaternion rot = d.m_inheritParentRotation && baseParent != null ? baseParent.rotation : baseRot;
            GameObject go = Object.Instantiate(d.m_prefab, basePos, rot);
            if (d.m_scale) go.transform.localScale = d.m_prefab.transform.localScale * scale;
            if (d.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Destroys its object a while after being triggered.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private bool m_triggered;
    private float m_destroyAt;

    private void Awake() { if (m_triggerOnAwake) Trigger(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger()
    {
        m_triggered = true;
        m_destroyAt = Time.time + m_timeout;
    }

    private void Update() { if (m_triggered && Time.time >= m_destroyAt) Destroy(gameObject); }
}

// A character's footsteps.
public class FootStep : MonoBehaviour
{
    public EffectList m_stepEffects = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoEffect(Transform foot)
        => m_stepEffects.Create(foot != null ? foot.position : transform.position, transform.rotation);
}

// Spawns the prefab an animation event names, at the named child (or the effect root).
public class AnimationEffect : MonoBehaviour
{
    public Transform m_effectRoot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Effect(AnimationEvent e)
    {
        var prefab = e.objectReferenceParameter as GameObject;
        if (prefab == null) return;
        Transform at = string.IsNullOrEmpty(e.stringParameter) ? null : Utils.FindChild(transform, e.stringParameter);
        if (at == null) at = m_effectRoot != null ? m_effectRoot : transform;
        Instantiate(prefab, at.position, at.rotation);
    }
}

public static class Utils
{
    // Depth-first search of the hierarchy under aParent for a transform named aName.
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }
}
