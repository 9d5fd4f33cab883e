/*
 * Adds spatial handling to game sounds through Harmony patches. Spawned attaches an inactive
 * AcousticFilter to each eligible AudioSource in newly awakened locations and placed dungeon
 * rooms, and passes their reverb zones to Room. Spots is handed the objects an EffectList has just
 * created and moves those carrying ZSFX to a character's eye or hand, a crafting station, or a
 * nearby piece. Stackify patches an optional external type, only if it is loaded. Travel delays
 * ZSFX playback and defers ZSFX stops by the listener distance divided by the speed of sound,
 * queueing the stops in a list that Step drains. The static counters in Spawned and Travel
 * accumulate until the matching Summary call returns them and resets them.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    internal static class Spawned
    {
        /// <summary>
        /// Counts of filters added and reverb zones removed since the last Summary call.
        /// </summary>
        private static int s_sources;
        private static int s_zones;

        /// <summary>
        /// Runs Take on each location's hierarchy after its Awake.
        /// </summary>
        [HarmonyPatch(typeof(Location), "Awake")]
        private static class AtLocation
        {
            private static void Postfix(Location __instance) { Take(__instance.gameObject); }
        }

        [HarmonyPatch]
        private static class AtDungeonRoom
        {
            /// <summary>
            /// Selects the PlaceRoom overload by its five parameter types, so the postfix receives
            /// the Room it returns.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom", new[] { typeof(DungeonDB.RoomData),
                    typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });
            }
            private static void Postfix(global::Room __result) { if (__result != null) { Take(__result.gameObject); } }
        }

        /// <summary>
        /// Walks the hierarchy including inactive children. Sources that already have an
        /// AcousticFilter are skipped, so calling Take twice on the same root adds no duplicates. A
        /// reverb zone is counted only when Room.RemoveZone returns true. Room.Invalidate runs once
        /// per call, after both loops.
        /// </summary>
        internal static void Take(GameObject root)
        {
            if (!Plugin.Enabled.Value || root == null) { return; }
            AudioMan audio = AudioMan.instance;
            foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
            {
                if (source == null || source.GetComponent<AcousticFilter>() != null) { continue; }
                // Sources routed to the GUI mixer group get no filter.
                if (audio != null && audio.m_guiMixer != null && source.outputAudioMixerGroup == audio.m_guiMixer) { continue; }
                AcousticFilter filter = source.gameObject.AddComponent<AcousticFilter>();
                filter.Active = false;
                s_sources++;
            }
            foreach (AudioReverbZone zone in root.GetComponentsInChildren<AudioReverbZone>(true))
            {
                if (Room.RemoveZone(zone)) { s_zones++; }
            }
            Room.Invalidate();
        }

        internal static string Summary()
        {
            // The counters are reset after reading, so each summary covers only the time since the
            // previous one.
            string text = "placed with locations: " + s_sources + " sounds, " + s_zones + " reverb zones removed";
            s_sources = s_zones = 0;
            return text;
        }
    }

    internal static class Spots
    {
        /// <summary>
        /// Place reads these only in its last fallback, and only when Owner is the transform the
        /// effect attached to. Clear resets them. Point is meaningful only while HasPoint is true.
        /// </summary>
        internal static Transform Owner;
        internal static Transform Bone;
        internal static Vector3 Point;
        internal static bool HasPoint;

        /// <summary>
        /// Chooses which transform of a character a sound is moved to.
        /// </summary>
        private enum Kind { Other, Voice, Limb, Ground }

        /// <summary>
        /// Field accessors for private fields, so reading them needs no reflection lookup on each
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightShown =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftShown =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        /// <summary>
        /// Shared buffer for PieceAt's overlap query. Only the first 16 colliders of a query are
        /// seen.
        /// </summary>
        private static readonly Collider[] Near = new Collider[16];
        private static int s_mask;
        /// <summary>
        /// Caps the debug "[spots]" lines at 60 for the whole session.
        /// </summary>
        private static int s_noted;

        /// <summary>
        /// KindOf checks these lists in the order Voice, Limb, Ground, and the first substring hit
        /// wins. A name containing both "roar" and "slam" is therefore Voice.
        /// </summary>
        private static readonly string[] VoiceWords = { "vocal", "voice", "_vo_", "growl", "roar", "snarl", "scream",
            "shout", "grunt", "bite", "spit", "attacking", "taunt", "breath" };
        private static readonly string[] LimbWords = { "swing", "whoosh", "whsh", "swipe", "swish", "slash", "claw",
            "trail", "stab", "chain", "lift", "flurry", "whip" };
        private static readonly string[] GroundWords = { "stomp", "slam", "impact", "land", "jump" };

        private static int Mask
        {
            get
            {
                // The layer mask is computed on first use and cached. Zero means it has not been
                // computed yet.
                if (s_mask == 0) { s_mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "static_solid", "vehicle"); }
                return s_mask;
            }
        }

        internal static void Clear()
        {
            Bone = null;
            Owner = null;
            HasPoint = false;
        }

        /// <summary>
        /// Chooses where an effect's created objects go. The attach target is baseParent, else
        /// given, else a character standing exactly at basePos, and that character is written back
        /// to given. If basePos is within 1 cm of the target, the effect counts as emitted by a
        /// character. Crafting effects go to the station's center. Creature, attack and held-item
        /// sounds go per object to the eye or a hand. Otherwise the Bone or Point fallback applies.
        /// Unattached effects at a piece's position go to the piece's lid, flame or center.
        /// </summary>
        internal static void Place(EffectList list, GameObject[] made, Vector3 basePos, Transform baseParent, ref Transform given)
        {
            Transform attach = baseParent != null ? baseParent : given;
            if (attach == null && (attach = CharacterAt(basePos)) != null) { given = attach; }

            // 0.0001 is a squared distance, so the limit is 1 cm. An offset of 5 mm gives 0.000025
            // and counts as on the character.
            bool onPlayer = attach != null && (basePos - attach.position).sqrMagnitude < 0.0001f;
            if (onPlayer)
            {
                Character c = attach.GetComponent<Character>();
                // A target without a Character keeps its effects where they spawned.
                if (c == null) { return; }
                Player withStation = c as Player;
                if (withStation != null)
                {
                    CraftingStation at = withStation.GetCurrentCraftingStation();
                    if (at != null && (list == at.m_craftItemEffects || list == at.m_craftItemDoneEffects || list == at.m_craftItemDoneFailEffects))
                    {
                        // given is switched to the station even when CenterOf fails and nothing
                        // moves.
                        given = at.transform;
                        Vector3 middle;
                        if (Area.CenterOf(at.transform, out middle)) { Move(made, attach, middle, null); Note(at.name + " middle", made); }
                        return;
                    }
                }
                BaseAI ai = c.GetComponent<BaseAI>();
                MonsterAI monster = ai as MonsterAI;
                bool creatureSound = ai != null && (list == ai.m_idleSound || list == ai.m_alertedEffects
                    || (monster != null && (list == monster.m_wakeupEffects || list == monster.m_sleepEffects)));
                Humanoid person = c as Humanoid;
                if (creatureSound || (person != null && (Attacking(person, list) || ItemSound(person, list) != null)))
                {
                    // Hand fallback order: the attacking weapon's hand, then the hand holding an
                    // item with a matching hold or build effect, then VisEquipment's right hand,
                    // then the eye.
                    Transform weaponHand = person != null ? (WeaponHand(person, list) ?? ItemSound(person, list)) : null;
                    Transform anyHand = weaponHand ?? (person != null
                        ? person.GetComponent<VisEquipment>()?.m_rightHand : null);
                    Transform limb = anyHand ?? c.m_eye;
                    foreach (GameObject made0 in made)
                    {
                        ZSFX z = made0 != null ? made0.GetComponent<ZSFX>() : null;
                        if (z == null) { continue; }
                        // Creature sounds are always Voice. Any other sound is classified by its
                        // name and first clip.
                        Kind kind = creatureSound ? Kind.Voice : KindOf(z);
                        // Ground sounds get no target and stay at their spawn point. Limb sounds
                        // go to the hand or eye, and Voice sounds to the eye. Other sounds use the
                        // weapon hand; failing that, players use any hand and other characters the
                        // eye.
                        Transform at = kind == Kind.Ground ? null : kind == Kind.Limb ? (limb ?? c.m_eye)
                            : kind == Kind.Voice ? c.m_eye : (weaponHand ?? (person is Player ? anyHand : c.m_eye));
                        if (at == null) { continue; }
                        MoveOne(made0, attach, at.position, at);
                        // A voice also gets the character root as its facing reference.
                        if (kind == Kind.Voice) { Face(made0, attach); }
                        Note(made0, kind + " -> " + at.name);
                    }
                    return;
                }
                // Fallback for other sounds, only for humanoids that are the current Owner. A Bone
                // wins over Point.
                if (person == null || Owner != attach) { return; }
                if (Bone != null) { Move(made, attach, Bone.position, Bone); Note(Bone.name, made); return; }
                if (HasPoint) { Move(made, attach, Point, null); Note("item spot", made); }
                return;
            }
            // Effects that have a parent or target but did not spawn on it stay where they are.
            if (given != null || baseParent != null) { return; }
            Transform piece = PieceAt(basePos);
            if (piece == null) { return; }
            given = piece;
            Vector3 center;
            // Containers aim at their top, fireplaces at the flame, and other pieces at their
            // center. If Area returns false nothing moves, but given still points at the piece.
            if (piece.GetComponent<Container>() != null ? Area.TopOf(piece, out center)
                : piece.GetComponent<Fireplace>() != null ? Area.FlameOf(piece, out center)
                : Area.CenterOf(piece, out center))
            { Move(made, null, center, null); Note(piece.name + (piece.GetComponent<Container>() != null ? " lid"
                : piece.GetComponent<Fireplace>() != null ? " flame" : " middle"), made); }
        }

        /// <summary>
        /// Logs one line per group, using the first object that has a ZSFX.
        /// </summary>
        private static void Note(string where, GameObject[] made)
        {
            foreach (GameObject go in made)
            {
                if (go != null && go.GetComponent<ZSFX>() != null) { Note(go, where); break; }
            }
        }

        private static void Note(GameObject go, string where)
        {
            if (!Plugin.DebugLog.Value || s_noted >= 60) { return; }
            s_noted++;
            Plugin.Log.LogInfo("[spots] " + go.name + " -> " + where);
        }

        /// <summary>
        /// True only when a current attack with a weapon exists and list is one of the start,
        /// trigger or trail-start lists. These are compared by reference, on either the attack or
        /// the weapon's shared data.
        /// </summary>
        private static bool Attacking(Humanoid h, EffectList list)
        {
            Attack attack = CurrentAttack(h);
            ItemDrop.ItemData weapon = attack?.GetWeapon();
            if (weapon == null) { return false; }
            ItemDrop.ItemData.SharedData shared = weapon.m_shared;
            return list == attack.m_startEffect || list == attack.m_triggerEffect || list == attack.m_trailStartEffect
                || list == shared.m_startEffect || list == shared.m_triggerEffect || list == shared.m_trailStartEffect;
        }

        /// <summary>
        /// Returns a hand only when the attacking weapon is equipped in the right or left slot and
        /// a visible instance is shown in that hand. Otherwise it returns null and the caller falls
        /// back.
        /// </summary>
        private static Transform WeaponHand(Humanoid h, EffectList list)
        {
            if (!Attacking(h, list)) { return null; }
            ItemDrop.ItemData weapon = CurrentAttack(h).GetWeapon();
            if (weapon != h.RightItem && weapon != h.LeftItem) { return null; }
            VisEquipment vis = h.GetComponent<VisEquipment>();
            if (vis == null) { return null; }
            bool left = weapon == h.LeftItem;
            if ((left ? LeftShown(vis) : RightShown(vis)) == null) { return null; }
            return left ? vis.m_leftHand : vis.m_rightHand;
        }

        private static Transform ItemSound(Humanoid h, EffectList list)
        {
            ItemDrop.ItemData right = h.RightItem;
            ItemDrop.ItemData left = h.LeftItem;
            bool rightHand = right != null && (list == right.m_shared.m_holdStartEffect || list == right.m_shared.m_buildEffect);
            // The left hand is considered only when the right one did not match, so the right hand
            // wins if both items share the list.
            bool leftHand = !rightHand && left != null && (list == left.m_shared.m_holdStartEffect || list == left.m_shared.m_buildEffect);
            if (!rightHand && !leftHand) { return null; }
            VisEquipment vis = h.GetComponent<VisEquipment>();
            return vis == null ? null : rightHand ? vis.m_rightHand : vis.m_leftHand;
        }

        /// <summary>
        /// Linear scan of all characters, returning the first within 1 cm of the point.
        /// </summary>
        private static Transform CharacterAt(Vector3 p)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null && (c.transform.position - p).sqrMagnitude < 0.0001f) { return c.transform; }
            }
            return null;
        }

        private static void Face(GameObject go, Transform root)
        {
            AcousticFilter f = go.GetComponent<AcousticFilter>();
            if (f != null) { f.Facing = root; }
        }

        /// <summary>
        /// Matches lowercase name text. For an object "sfx_axe" whose first clip is "Axe_Swing_02",
        /// the text is "sfx_axe axe_swing_02", which contains "swing", so the result is Limb.
        /// </summary>
        private static Kind KindOf(ZSFX z)
        {
            string t = (z.name).ToLowerInvariant();
            AudioClip first = z.m_audioClips != null && z.m_audioClips.Length != 0 ? z.m_audioClips[0] : null;
            if (first != null) { t += " " + first.name.ToLowerInvariant(); }
            foreach (string w in VoiceWords) { if (t.Contains(w)) { return Kind.Voice; } }
            foreach (string w in LimbWords) { if (t.Contains(w)) { return Kind.Limb; } }
            foreach (string w in GroundWords) { if (t.Contains(w)) { return Kind.Ground; } }
            return Kind.Other;
        }

        private static void Move(GameObject[] made, Transform root, Vector3 at, Transform bone)
        {
            foreach (GameObject go in made)
            {
                if (go != null && go.GetComponent<ZSFX>() != null) { MoveOne(go, root, at, bone); }
            }
        }

        /// <summary>
        /// An object already parented to something other than root is left untouched. When a bone
        /// is given, the object is reparented keeping its world pose, so it follows the bone.
        /// PlayerSounds.Place then receives its ZSFX and AudioSource.
        /// </summary>
        private static void MoveOne(GameObject go, Transform root, Vector3 at, Transform bone)
        {
            Transform t = go.transform;
            if (t.parent != null && t.parent != root) { return; }
            t.position = at;
            if (bone != null) { t.SetParent(bone, true); PlayerSounds.Place(go.GetComponent<ZSFX>(), go.GetComponent<AudioSource>()); }
        }

        private static Transform PieceAt(Vector3 p)
        {
            // Searches a 0.5 m sphere and ignores triggers. A collider's root is its ZNetView
            // owner, or else its hierarchy root. That root is accepted only if it lies within 1 cm
            // of the point and is not a character.
            int n = Physics.OverlapSphereNonAlloc(p, 0.5f, Near, Mask, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
            {
                Collider c = Near[k];
                if (c == null) { continue; }
                ZNetView piece = c.GetComponentInParent<ZNetView>();
                Transform root = piece != null ? piece.transform : c.transform.root;
                if ((root.position - p).sqrMagnitude < 0.0001f && root.GetComponent<Character>() == null) { return root; }
            }
            return null;
        }

        /// <summary>
        /// Maps the item's attach override, or its item type when the override is None, to a back
        /// attachment of VisEquipment. Torches share the tool slot, and unlisted types return null.
        /// </summary>
        internal static Transform BackSlot(VisEquipment vis, ItemDrop.ItemData item)
        {
            if (vis == null || item == null) { return null; }
            ItemDrop.ItemData.SharedData s = item.m_shared;
            switch (s.m_attachOverride != ItemDrop.ItemData.ItemType.None ? s.m_attachOverride : s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return vis.m_backTool;
                case ItemDrop.ItemData.ItemType.Bow:
                    return vis.m_backBow;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return vis.m_backTwohandedMelee;
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return vis.m_backAtgeir;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return vis.m_backMelee;
                case ItemDrop.ItemData.ItemType.Shield:
                    return vis.m_backShield;
                default:
                    return null;
            }
        }
    }

    internal static class Stackify
    {
        /// <summary>
        /// All three patches look this name up in Prepare. If the type is not loaded, none of them
        /// is applied.
        /// </summary>
        private const string Type = "WiresStackify.StackifyEffects";

        /// <summary>
        /// s_active is true only while PlayContainerOpening runs with the plugin enabled. s_group
        /// holds the mixer group that PlayNow captured.
        /// </summary>
        private static bool s_active;
        private static UnityEngine.Audio.AudioMixerGroup s_group;

        internal static bool Active { get { return s_active; } }

        /// <summary>
        /// Reassigns the captured mixer group to src. Does nothing when no group was captured.
        /// </summary>
        internal static void Restore(AudioSource src)
        {
            if (s_group != null) { src.outputAudioMixerGroup = s_group; }
        }

        [HarmonyPatch]
        private static class Opening
        {
            private static bool Prepare() { return AccessTools.TypeByName(Type) != null; }
            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(AccessTools.TypeByName(Type), "PlayContainerOpening");
            }
            private static void Prefix() { Stackify.s_active = Plugin.Enabled.Value; }
            /// <summary>
            /// Finalizer runs even when the method throws, so neither field stays set after an
            /// opening.
            /// </summary>
            private static void Finalizer() { Stackify.s_active = false; Stackify.s_group = null; }
        }

        [HarmonyPatch]
        private static class Near
        {
            private static bool Prepare() { return AccessTools.TypeByName(Type) != null; }
            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(AccessTools.TypeByName(Type), "Near");
            }
            private static void Postfix(Vector3 source, ref Vector3 __result)
            {
                // During an opening, Near returns the source position unchanged.
                if (Stackify.s_active) { __result = source; }
            }
        }

        [HarmonyPatch]
        private static class PlayNow
        {
            private static bool Prepare() { return AccessTools.TypeByName(Type) != null; }
            private static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.Method(AccessTools.TypeByName(Type), "PlayNow");
            }
            private static void Prefix(GameObject prefab)
            {
                // While active, records the mixer group of the prefab's first AudioSource,
                // inactive ones included. Records null if the prefab has no AudioSource.
                if (!s_active) { return; }
                AudioSource src = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
                s_group = src != null ? src.outputAudioMixerGroup : null;
            }
        }
    }

    internal static class Travel
    {
        /// <summary>
        /// Speed of sound in metres per second, so the delay is distance divided by Speed.
        /// </summary>
        internal const float Speed = 343f;

        /// <summary>
        /// A ZSFX whose Stop or FadeOut is withheld until Time.time reaches At.
        /// </summary>
        private struct Pending { internal ZSFX Sfx; internal float At; internal bool Fade; }

        private static readonly System.Collections.Generic.List<Pending> Stops = new System.Collections.Generic.List<Pending>(16);
        /// <summary>
        /// True while Step or Clear call Stop or FadeOut, so Hold lets those calls through instead
        /// of queueing them again.
        /// </summary>
        private static bool s_running;
        private static int s_delayed;
        private static int s_acceptedStarts;
        private static int s_cancelledOldStops;
        private static int s_tracedFootsteps;

        /// <summary>
        /// Logs up to 32 footstep clips whose names contain the wood or stone marker, matched
        /// case-insensitively.
        /// </summary>
        private static void TraceFootstep(AudioSource src, ZSFX z)
        {
            if (!Plugin.DebugLog.Value || s_tracedFootsteps >= 32 || src.clip == null) { return; }
            string clip = src.clip.name;
            if (clip.IndexOf("Footstep_Wood", System.StringComparison.OrdinalIgnoreCase) < 0
                && clip.IndexOf("Footstep_Stone", System.StringComparison.OrdinalIgnoreCase) < 0) { return; }
            s_tracedFootsteps++;
            Plugin.Log.LogInfo("[footstep-clip] " + z.name + " / " + clip + " pitch=" + src.pitch.ToString("F3")
                + " duration=" + src.clip.length.ToString("F3") + " volume=" + src.volume.ToString("F2")
                + " at=" + Time.time.ToString("F2") + "s");
        }

        /// <summary>
        /// Returns zero when the plugin or RealDistance is off, or the source has no AudioSource or
        /// is mostly 2D. It also returns zero when the source's AcousticFilter is a Cue, when there
        /// is no listener, or when the source is under 0.35 m away. At 34.3 m the delay is 34.3 /
        /// 343 = 0.1 s.
        /// </summary>
        private static float DelayOf(ZSFX z, AudioSource src)
        {
            if (!Plugin.Enabled.Value || !Plugin.RealDistance.Value || src == null || src.spatialBlend < 0.5f) { return 0f; }
            AcousticFilter my = z.GetComponent<AcousticFilter>();
            if (my != null && my.Cue) { return 0f; }
            AudioListener ear = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
            if (ear == null) { return 0f; }
            float d = (z.transform.position - ear.transform.position).magnitude;
            return d < 0.35f ? 0f : d / Speed;
        }

        /// <summary>
        /// Takes the place of AudioSource.Play inside ZSFX.Play. It first drops pending stops for
        /// this ZSFX, so a restart is not cut off by an older queued stop. Delays of 1 ms or less
        /// play at once.
        /// </summary>
        private static void PlayWithTravel(AudioSource src, ZSFX z)
        {
            s_acceptedStarts++;
            for (int i = Stops.Count - 1; i >= 0; i--)
            {
                if (Stops[i].Sfx == z) { Stops.RemoveAt(i); s_cancelledOldStops++; }
            }
            TraceFootstep(src, z);
            if (src != null) { Declick.Prepare(src); }

            float delay = DelayOf(z, src);
            if (delay > 0.001f) { src.PlayDelayed(delay); s_delayed++; return; }
            src.Play();
        }

        /// <summary>
        /// Prefix result: true lets Stop or FadeOut run now, false suppresses the call. A
        /// near-silent hard stop runs at once and discards queued entries. A repeat call while an
        /// entry is queued is suppressed, but a hard stop turns a queued fade into a stop at the
        /// same time. Delays under 10 ms run at once. Otherwise the stop is queued at Time.time
        /// plus the delay, so at 68.6 m it waits 0.2 s.
        /// </summary>
        private static bool Hold(ZSFX z, AudioSource src, bool fade)
        {
            if (s_running || src == null || !src.isPlaying) { return true; }
            if (!fade && src.volume <= 0.0001f)
            {
                for (int i = Stops.Count - 1; i >= 0; i--) { if (Stops[i].Sfx == z) { Stops.RemoveAt(i); } }
                return true;
            }
            for (int i = 0; i < Stops.Count; i++)
            {
                if (Stops[i].Sfx == z) { if (!fade && Stops[i].Fade) { Pending p = Stops[i]; p.Fade = false; Stops[i] = p; } return false; }
            }
            float delay = DelayOf(z, src);
            if (delay < 0.01f) { return true; }
            Pending q;
            q.Sfx = z;
            q.At = Time.time + delay;
            q.Fade = fade;
            Stops.Add(q);
            return false;
        }

        /// <summary>
        /// Iterates backwards so RemoveAt skips no entry. Entries whose ZSFX was destroyed are
        /// dropped. A due entry is removed before it is invoked, and s_running makes Hold pass that
        /// call through.
        /// </summary>
        internal static void Step(float now)
        {
            for (int i = Stops.Count - 1; i >= 0; i--)
            {
                Pending p = Stops[i];
                if (p.Sfx != null && now < p.At) { continue; }
                Stops.RemoveAt(i);
                if (p.Sfx == null) { continue; }
                s_running = true;
                try
                {
                    if (p.Fade) { p.Sfx.FadeOut(); } else { p.Sfx.Stop(); }
                }
                finally { s_running = false; }
            }
        }

        /// <summary>
        /// Runs every pending stop or fade at once. Hold returns early while s_running is set, so
        /// Stops is not changed during the loop and is cleared afterwards.
        /// </summary>
        internal static void Clear()
        {
            s_running = true;
            try { foreach (Pending p in Stops) { if (p.Sfx != null) { if (p.Fade) { p.Sfx.FadeOut(); } else { p.Sfx.Stop(); } } } }
            finally { s_running = false; }
            Stops.Clear();
        }

        internal static string Summary()
        {
            string s = "accepted starts " + s_acceptedStarts + ", delayed by distance " + s_delayed
                + ", stale stops cancelled " + s_cancelledOldStops + " (stops waiting " + Stops.Count + ")";
            s_cancelledOldStops = s_acceptedStarts = s_delayed = 0;
            return s;
        }

        [HarmonyPatch(typeof(ZSFX), "Play")]
        private static class Start
        {
            private static readonly MethodInfo NativePlay = AccessTools.Method(typeof(AudioSource), "Play", System.Type.EmptyTypes);
            private static readonly MethodInfo WrappedPlay = AccessTools.Method(typeof(Travel), "PlayWithTravel");

            /// <summary>
            /// Counts calls to the parameterless AudioSource.Play. Unless there is exactly one, the
            /// method is left unchanged. Otherwise ldarg.0 is inserted before that call, so the
            /// stack holds the source and then the ZSFX, matching PlayWithTravel's parameters. The
            /// call's labels and exception blocks move to the inserted instruction, so branches
            /// into the call land before the new load. The call becomes a plain call to the static
            /// method.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> original)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(original);
                int count = 0;
                for (int i = 0; i < code.Count; i++)
                {
                    MethodInfo call = code[i].operand as MethodInfo;
                    if (call != null && call == NativePlay) { count++; }
                }
                if (count != 1)
                {
                    Plugin.Log.LogWarning("[travel] Expected exactly one accepted AudioSource.Play in ZSFX.Play; found " + count
                        + ". Leaving vanilla playback untouched.");
                    return code;
                }

                for (int i = 0; i < code.Count; i++)
                {
                    CodeInstruction ins = code[i];
                    MethodInfo call = ins.operand as MethodInfo;
                    if (call == null || call != NativePlay) { continue; }
                    CodeInstruction instance = new CodeInstruction(OpCodes.Ldarg_0);
                    instance.labels.AddRange(ins.labels);
                    instance.blocks.AddRange(ins.blocks);
                    ins.labels.Clear();
                    ins.blocks.Clear();
                    code.Insert(i, instance);
                    ins.opcode = OpCodes.Call;
                    ins.operand = WrappedPlay;
                    break;
                }
                return code;
            }
        }

        [HarmonyPatch(typeof(ZSFX), "Stop")]
        private static class Stop
        {
            /// <summary>
            /// The three underscores make Harmony inject ZSFX's private m_audioSource field.
            /// </summary>
            private static bool Prefix(ZSFX __instance, AudioSource ___m_audioSource)
            {
                return Hold(__instance, ___m_audioSource, false);
            }
        }

        [HarmonyPatch(typeof(ZSFX), "FadeOut")]
        private static class Fade
        {
            private static bool Prefix(ZSFX __instance, AudioSource ___m_audioSource)
            {
                return Hold(__instance, ___m_audioSource, true);
            }
        }
    }
}
