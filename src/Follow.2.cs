using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;

namespace ElmeLix
{
    /// Makes sounds follow what made them.
    ///
    /// Effect lists made for a creature, a container or a moving body are not always parented
    /// to it. Patch Create and, for each unparented sound whose owner moves, remember its
    /// offset from the owner; Step moves it back to that offset.
    internal static class Follow
    {
        /// <summary>
        /// One sound held at a fixed offset from its owner; Step re-places it there.
        /// </summary>
        private struct Item
        {
            internal Transform Sound;
            internal Transform Owner;
            internal Vector3 Offset;
        }

        /// <summary>
        /// Removed from the back in Step, so order of entries does not matter.
        /// </summary>
        private static readonly List<Item> Items = new List<Item>(32);

        // Whether a transform belongs to something that moves: a creature, or any rigidbody
        // that is not kinematic (a log falling, a door being pushed). Cached per transform so
        // the walk up the parents happens once.
        private static readonly Dictionary<int, bool> Moving = new Dictionary<int, bool>();

        internal static Transform Owner;

        private static bool Voice;

        /// <summary>
        /// Cache key is the instance ID of the transform asked about, so a different child of the
        /// same creature is looked up again.
        /// </summary>
        internal static bool Moves(Transform owner)
        {
            int id = owner.GetInstanceID();
            bool known;
            if (Moving.TryGetValue(id, out known)) return known;
            // Past 4096 entries the cache is dropped whole rather than trimmed, so destroyed
            // objects cannot pile up.
            if (Moving.Count > 4096) Moving.Clear();
            Rigidbody body = owner.GetComponentInParent<Rigidbody>();
            // A kinematic rigidbody counts as still; a creature counts as moving even with no
            // rigidbody.
            known = owner.GetComponentInParent<Character>() != null
                || (body != null && !body.isKinematic);
            Moving[id] = known;
            return known;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry.
        /// </summary>
        internal static void Step()
        {
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                Item it = Items[i];
                // An inactive owner drops its sound instead of pinning it to a hidden spot.
                if (it.Sound == null || it.Owner == null || !it.Owner.gameObject.activeInHierarchy)
                    Items.RemoveAt(i);
                else it.Sound.position = it.Owner.TransformPoint(it.Offset);
            }
        }

        internal static void Clear() { Items.Clear(); }
        internal static int Count { get { return Items.Count; } }

        [HarmonyPatch(typeof(EffectList), "Create")]
        private static class Created
        {
            private static void Postfix(EffectList __instance, GameObject[] __result, Vector3 basePos, Transform baseParent)
            {
                if (!Plugin.Enabled.Value || __result == null) return;
                // Cues are only marked; nothing else here applies to them.
                if (PlayerSounds.IsCue(__instance)) { PlayerSounds.MarkCue(__result); return; }
                // With no parent given, the owner comes from the patched caller that set
                // Follow.Owner; Spots.Place may still replace it.
                Transform owner = baseParent != null ? baseParent : Follow.Owner;
                Spots.Place(__instance, __result, basePos, baseParent, ref owner);

                // A ragdoll's sounds follow its falling body.
                Transform ragdoll = null;
                // Only the first ragdoll in the list is used.
                foreach (GameObject g in __result)
                    if (g != null && g.GetComponent<Ragdoll>() != null)
                    {
                        Rigidbody rb = g.GetComponentInChildren<Rigidbody>();
                        // Its rigidbody moves while the root may not, so the sound follows the
                        // rigidbody.
                        ragdoll = rb != null ? rb.transform : g.transform;
                        break;
                    }

                // The filters measure the shape of what made the sound.
                if (owner != null)
                {
                    foreach (GameObject g in __result)
                        if (g != null)
                            foreach (AcousticFilter f in g.GetComponentsInChildren<AcousticFilter>(true))
                            {
                                // AreaKnown is reset so the shape is measured again against the
                                // new root.
                                f.ShapeRoot = owner; f.AreaKnown = false;
                            }
                }
                // A container's sounds are played from its top.
                Vector3 thudAt;
                // Only when no parent was given: parented sounds already sit where the game put
                // them.
                if (owner != null && baseParent == null
                    && owner.GetComponent<Container>() != null
                    && Area.TopOf(owner, out thudAt))
                    foreach (GameObject g in __result)
                        if (g != null && g.transform.parent == null && g.GetComponent<ZSFX>() != null)
                            g.transform.position = thudAt;

                foreach (GameObject go in __result)
                {
                    // Parented sounds already move with their parent, and only ZSFX sounds are
                    // handled.
                    if (go == null || go.transform.parent != null) continue;
                    ZSFX z = go.GetComponent<ZSFX>();
                    if (z == null) continue;
                    PlayerSounds.Place(z, go.GetComponent<AudioSource>());

                    Transform who = ragdoll != null ? ragdoll
                        : owner != null ? owner
                        : go.GetComponent<AcousticFilter>()?.Player;
                    // A sound with a ParentConstraint is already tied to something, so it is not
                    // tracked twice.
                    if (who == null || !Moves(who) || go.GetComponent<ParentConstraint>() != null) continue;
                    // Offset is in the owner's local space, so turning the owner swings the sound
                    // round with it.
                    Follow.Items.Add(new Item { Sound = go.transform, Owner = who,
                        Offset = who.InverseTransformPoint(go.transform.position) });
                    // A creature's voice faces the creature.
                    if (Follow.Voice)
                    {
                        AcousticFilter f = go.GetComponent<AcousticFilter>();
                        if (f != null) f.Facing = who;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "DoIdleSound")]
        private static class Idle
        {
            /// <summary>
            /// Owner and Voice hold only for the call; the finalizer clears them even if it throws.
            /// </summary>
            private static void Prefix(BaseAI __instance) { Owner = __instance.transform; Voice = true; }
            private static void Finalizer() { Owner = null; Voice = false; }
        }

        [HarmonyPatch(typeof(BaseAI), "SetAlerted")]
        private static class Alerted
        {
            private static void Prefix(BaseAI __instance) { Owner = __instance.transform; Voice = true; }
            private static void Finalizer() { Owner = null; Voice = false; }
        }

        /// A container's open and close sounds belong to the container.
        [HarmonyPatch(typeof(Container), "SetInUse")]
        private static class Chest
        {
            /// <summary>
            /// __state records whether this prefix set Owner, so an Owner set by an outer patch is
            /// left alone.
            /// </summary>
            private static void Prefix(Container __instance, out bool __state)
            {
                __state = Plugin.Enabled.Value && Owner == null && __instance != null;
                if (__state) Owner = __instance.transform;
            }
            private static void Finalizer(bool __state) { if (__state) Owner = null; }
        }
    }
}
