using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;

namespace ElmeLix;

/// <summary>
/// Holds each tracked sound at a fixed offset in its owner's local space, and moves it there on
/// every Step. Only unparented sounds are tracked, because parented ones already move with their
/// parent.
/// </summary>
internal static class Follow
{
    /// <summary>
    /// Set only while a creature's idle or alert sound is being made, or while a container's
    /// SetInUse runs, and cleared in their finalizers. EffectList.Create uses it as the owner when
    /// no parent is passed.
    /// </summary>
    internal static Transform? Owner;
    private static readonly List<Item> Items = new(32);
    private static readonly List<AcousticFilter> Filters = new(4);
    private static readonly List<Transform> s_falling = new(4);
    private static int s_fallFrame = -1;

    private static readonly Dictionary<int, bool> Moving = new();

    internal static bool Moves(Transform owner)
    {
        // The answer is cached by instance id, so an owner that later gains or loses a Rigidbody
        // or Character keeps its first answer until the cache is cleared.
        int id = owner.GetInstanceID();
        if (Moving.TryGetValue(id, out bool cached)) return cached;
        // The cache is bounded by emptying it whole once it passes 4096 entries, so every owner is
        // looked up again afterwards.
        if (Moving.Count > 4096) Moving.Clear();

        Rigidbody? body = owner.GetComponentInParent<Rigidbody>();
        // A Character, or a non-kinematic Rigidbody, in the parents counts as moving. Anything
        // else is taken to stay put, and its sounds are never tracked.
        cached = owner.GetComponentInParent<Character>() != null
            || (body != null && !body.isKinematic);
        Moving[id] = cached;
        return cached;
    }

    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    private static class Created
    {
        // A chest's lid swings around a hinge near the floor, so a sound placed on it would follow the lid.
        // Its sound is the chest itself, so it is placed at the top of the chest instead.
        private static void Prefix(EffectList __instance, ref Vector3 basePos, out Container? __state)
        {
            // The previous chest is kept in __state and cleared here, so a nested Create does not
            // see the outer chest. The Finalizer restores it even if Create throws.
            __state = s_playingChest;
            s_playingChest = null;
            if (!Plugin.Enabled.Value) return;

            if (Plugin.Placement.Value) TerrainAudio.Place(__instance, ref basePos);

            // Keyed off the effect list rather than the parent, because not every container opens from effects.
            Container? chest = Owner != null ? Owner.GetComponent<Container>() : null;
            if (chest == null) return;

            // Compared by reference, so only the chest's own open and close lists count, and other
            // effects made while Owner is a container do not.
            bool opening = ReferenceEquals(__instance, chest.m_openEffects);
            bool closing = ReferenceEquals(__instance, chest.m_closeEffects);
            if (!opening && !closing) return;

            s_playingChest = chest;
            // The lid and the sound are the same object, so the geometry has to be known in the configuration
            // the listener will hear: from the top.
            if (Plugin.Placement.Value && Area.TopOf(chest.transform, out Vector3 top)) basePos = top;
        }

        private static void Finalizer(Container? __state)
        {
            s_playingChest = __state;
        }

        private static void Postfix(EffectList __instance, GameObject[]? __result, Vector3 basePos, Transform? baseParent)
        {
            if (!Plugin.Enabled.Value || __result == null) return;

            // Only attributed while our own patched swing or craft is running, so there is nothing to disturb
            // when the game plays these somewhere else.
            bool acting = Interaction.Acting;

            foreach (GameObject v in __result)
            {
                if (v == null || v.GetComponent<ZSFX>() == null) continue;
                AudioSource? src = v.GetComponent<AudioSource>();
                if (src == null) continue;
                AcousticFilter f = AcousticFilter.For(src);
                f.MadeByYou = acting && Interaction.Near(v.transform.position);
                if (f.MadeByYou) f.Touch = Interaction.Last;
            }

            // Cues are marked and left where they are, so none of the shaping or tracking below
            // applies to them.
            if (PlayerSounds.IsCue(__instance))
            {
                PlayerSounds.MarkCue(__result);

                return;
            }

            // An explicit parent always wins over Owner.
            Transform? owner = baseParent != null ? baseParent : Owner;

            if (baseParent != null)
            {
                // The destruction fragments inherit the log's rotation and break away at the stump, so the
                // impact lands in the air above it. They are found here, while the log still has its parent,
                // and placed once the log exists and the hole is known.
                TreeBase? tb = baseParent.GetComponent<TreeBase>();
                if (tb != null && ReferenceEquals(__instance, tb.m_destroyedEffect))
                {
                    // Only the latest tree's fragments are kept.
                    s_falling.Clear();
                    foreach (GameObject v in __result)
                    {
                        if (v != null && v.transform.parent == null && v.GetComponent<ZSFX>() != null)
                            s_falling.Add(v.transform);
                    }

                    // The frame stamp lets TreeLog.Awake accept these only in the same frame.
                    s_fallFrame = Time.frameCount;
                }
            }

            Spots.Place(__instance, __result, basePos, baseParent, ref owner);

            // The skeleton inherits the corpse's rotation and lies somewhere (a bed, a chest); the corpse kept
            // the position.
            Transform? corpse = null;

            foreach (GameObject o in __result)
            {
                if (o != null && o.GetComponent<Ragdoll>() != null)
                {
                    Rigidbody? rb = o.GetComponentInChildren<Rigidbody>();
                    // The child Rigidbody is preferred, because it is the part that moves when the
                    // ragdoll falls.
                    corpse = rb != null ? rb.transform : o.transform;
                    break;
                }
            }

            if (owner != null)
            {
                foreach (GameObject v in __result)
                {
                    if (v == null) continue;
                    AudioSource? a = v.GetComponent<ZSFX>() != null ? v.GetComponent<AudioSource>() : null;
                    if (a != null && !a.loop)
                    {
                        // The blade's strike is at the hit point rather than with the swing, so its own
                        // surface is excluded and the shape it came from is used instead.
                        //
                        // The check is the distance to where it was placed, so a sound made at its owner is
                        // not marked.
                        if ((v.transform.position - owner.position).sqrMagnitude > 0.01f)
                        {
                            bool weapon = v.GetComponent<AcousticFilter>()?.WeaponSource == true;
                            if (!weapon) AcousticFilter.For(a).LocalizedEvent = true;
                        }
                    }

                    v.GetComponentsInChildren(true, Filters);
                    foreach (AcousticFilter f in Filters)
                    {
                        // Weapon sources keep the shape root they were given.
                        if (!f.WeaponSource) f.ShapeRoot = owner;
                        f.AreaKnown = false;
                    }
                }
            }

            // A container's own sounds are moved to its top and measured against the container.
            if (Plugin.Placement.Value && owner != null && baseParent == null && owner.GetComponent<Container>() != null
                && Area.TopOf(owner, out Vector3 top))
            {
                foreach (GameObject v in __result)
                {
                    if (v == null || v.transform.parent != null || v.GetComponent<ZSFX>() == null) continue;
                    v.transform.position = top;
                    AudioSource? a = v.GetComponent<AudioSource>();
                    if (a == null) continue;
                    AcousticFilter f = AcousticFilter.For(a);
                    f.ShapeRoot = owner;
                    f.AreaKnown = false;
                    // Cleared because the sound now sits on the container rather than at a
                    // separate event spot.
                    f.LocalizedEvent = false;
                }
            }

            foreach (GameObject v in __result)
            {
                if (v == null || v.transform.parent != null || v.GetComponent<ZSFX>() == null) continue;

                // Placed before anything checks where the listener is, so the player is found rather than
                // excluded. Spots and area reverb see it the same way.
                PlayerSounds.Place(v.GetComponent<ZSFX>(), v.GetComponent<AudioSource>());

                // The corpse if there is one, otherwise the thing the sound was made against, otherwise the
                // player the sound belongs to.
                Transform? anchor = corpse != null ? corpse
                    : owner != null ? owner
                    : v.GetComponent<AcousticFilter>()?.Player;
                // Sounds whose owner never moves are not tracked, nor any with placement off.
                if (!Plugin.Placement.Value || anchor == null || !Moves(anchor)) continue;
                // A ParentConstraint already moves it, and Tracked keeps one entry per sound.
                if (v.GetComponent<ParentConstraint>() != null || Tracked(v.transform)) continue;
                // Example: an owner at (10,0,0) with no rotation and a sound at (10,2,0) give an
                // offset of (0,2,0). When the owner moves to (12,0,0), Step puts the sound at
                // (12,2,0).
                Items.Add(new Item
                {
                    Sound = v.transform,
                    Owner = anchor,
                    Offset = anchor.InverseTransformPoint(v.transform.position),
                });
            }
        }
    }

    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Awake))]
    private static class Felled
    {
        private static void Postfix(TreeLog __instance)
        {
            if (s_falling.Count == 0) return;
            // Fragments from an earlier frame belong to a different destruction, so they are
            // dropped rather than moved onto this log.
            if (s_fallFrame != Time.frameCount || !Plugin.Enabled.Value || !Plugin.Placement.Value || __instance == null)
            {
                s_falling.Clear();

                return;
            }

            // The log exists now, so the fragments are moved onto it and follow it from here.
            Transform log = __instance.transform;
            foreach (Transform t in s_falling)
            {
                if (t == null) continue;
                // Moved onto the log first, so the tracked offset is zero and they sit at the
                // log's origin.
                t.position = log.position;
                Track(t, log);
                foreach (AcousticFilter f in t.GetComponentsInChildren<AcousticFilter>(true))
                {
                    // What it was cut from is gone, so the shape is taken from the log.
                    f.ShapeRoot = log;
                    f.AreaKnown = false;
                }
            }

            s_falling.Clear();
        }
    }

    // Says which thing the next sound made by the creature belongs to, so its balance and shape follow it
    // instead of the spot.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.DoIdleSound))]
    private static class Idle
    {
        /// <summary>
        /// Owner is cleared to null rather than restored, so a nested owner does not survive the
        /// inner call.
        /// </summary>
        private static void Prefix(BaseAI __instance) => Owner = __instance.transform;
        private static void Finalizer() => Owner = null;
    }

    // The sound made when a creature is alerted is not an idle one, so it is given its owner here as well.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetAlerted))]
    private static class Alerted
    {
        private static void Prefix(BaseAI __instance) => Owner = __instance.transform;
        private static void Finalizer() => Owner = null;
    }

    // While a chest's lid effect is running, each sound it starts is measured against the chest itself rather
    // than the lid.
    [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.Play))]
    private static class ChestPlayback
    {
        private static void Prefix(ZSFX __instance)
        {
            if (s_playingChest == null || __instance == null) return;
            AudioSource source = __instance.GetComponent<AudioSource>();
            // Sounds that are mostly 2D (spatialBlend below 0.5) have no position to shape.
            if (source == null || source.spatialBlend < 0.5f) return;

            AcousticFilter f = AcousticFilter.For(source);
            f.ShapeRoot = s_playingChest.transform;
            f.AreaKnown = false;
            f.LocalizedEvent = false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static class Chest
    {
        // The container owns the sounds it plays while it is opened or closed, unless an owner is already set.
        private static void Prefix(Container __instance, out bool __state)
        {
            // __state records whether this call set Owner, so the Finalizer clears only its own
            // and an owner already set is left alone.
            __state = Plugin.Enabled.Value && Owner == null && __instance != null;
            if (__state) Owner = __instance.transform;
        }

        private static void Finalizer(bool __state)
        {
            if (__state) Owner = null;
        }
    }

    private static Container? s_playingChest;

    internal static void Step()
    {
        // Walked backwards so RemoveAt does not skip the next entry.
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            Item item = Items[i];
            // A destroyed sound or owner compares equal to null here. An inactive owner also ends
            // the tracking.
            if (item.Sound == null || item.Owner == null || !item.Owner.gameObject.activeInHierarchy)
            {
                Items.RemoveAt(i);

                continue;
            }

            // Only the position follows the owner. The sound's rotation is left as it is.
            item.Sound.position = item.Owner.TransformPoint(item.Offset);
        }
    }

    internal static void Track(Transform sound, Transform bone)
    {
        if (sound == null || bone == null) return;

        for (int i = 0; i < Items.Count; i++)
        {
            // A sound that is already tracked keeps its first owner and offset.
            if (Items[i].Sound == sound) return;
        }

        Items.Add(new Item
        {
            Sound = sound,
            Owner = bone,
            Offset = bone.InverseTransformPoint(sound.position),
        });
    }

    private static bool Tracked(Transform t)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Sound == t) return true;
        }

        return false;
    }

    internal static bool Networked(GameObject go)
    {
        return go != null && go.GetComponentInChildren<ZNetView>(true) != null;
    }

    internal static void Clear() => Items.Clear();
    internal static int Count => Items.Count;

    private struct Item
    {
        internal Transform Sound;
        internal Transform Owner;
        internal Vector3 Offset;
    }
}
