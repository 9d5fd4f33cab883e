/*
 * Moves newly spawned sound effect objects to the place a listener would expect them to come from,
 * after the game has spawned an effect list at a base position. Place is the entry point and
 * tries, in order, a station part under the given parent, a character standing at the point, a
 * talking NPC and a single building piece found by a physics overlap. For whichever it finds, it
 * picks a point and hands each sound object to MoveOne. MoveOne sets the position, sets flags on
 * the source's AcousticFilter and, when given a bone, makes the sound follow that bone. Owner,
 * Bone, Point and HasPoint hold a latched strike point that Place reads and Clear drops.
 */
using HarmonyLib;
using UnityEngine;

namespace ElmeLix
{
    // Where a spatialised effect is emitted, by what it is.
    internal static class Spots
    {
        /// <summary>
        /// Reflection accessors for private fields: the humanoid's attack in progress and the model
        /// instance shown in each hand. This code only reads them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightShown =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftShown =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        // The arm the strike point marks, and the point itself.
        internal static Transform Owner;
        internal static Transform Bone;
        internal static Vector3 Point;
        /// <summary>
        /// HasPoint guards Point: Clear resets the flag but leaves the vector as it is, so Point is
        /// read only while HasPoint is true.
        /// </summary>
        internal static bool HasPoint;

        private static readonly Collider[] Near = new Collider[16];
        /// <summary>
        /// Result buffer shared by TalkerAt and PieceAt. A query reports at most 64 hits, and
        /// PieceAt gives up when the buffer comes back full.
        /// </summary>
        private static readonly Collider[] RootNear = new Collider[64];
        private static int Mask
        {
            get
            {
                // The mask is built on first read and cached in s_mask. Zero means not yet built,
                // so a mask that matches none of these layers is rebuilt on every read.
                if (s_mask == 0)
                    return s_mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small",
                        "static_solid", "vehicle");
                return s_mask;
            }
        }
        private static int s_mask;

        internal static void Clear()
        {
            Bone = null;
            Owner = null;
            HasPoint = false;
        }

        // Words in a sound's name or first clip that tell what it is.
        private static readonly string[] VoiceWords =
        {
            "vocal", "voice", "_vo_", "growl", "roar", "snarl", "scream", "shout", "grunt", "bite", "spit",
            "attacking", "taunt", "breath",
        };
        private static readonly string[] LimbWords =
        {
            "swing", "whoosh", "whsh", "swipe", "swish", "slash", "claw", "trail", "stab", "chain", "lift",
            "flurry", "whip",
        };
        private static readonly string[] GroundWords = { "stomp", "slam", "impact", "land", "jump" };

        /// <summary>
        /// made holds the spawned objects, basePos and baseParent are where the game put them, and
        /// given is the caller's transform. Place may replace given with the character, station,
        /// talker or piece it settles on. Each branch returns once it has handled the sounds, so
        /// the first match wins.
        /// </summary>
        internal static void Place(EffectList list, GameObject[] made, Vector3 basePos, Transform baseParent,
            ref Transform given)
        {
            if (!Plugin.Placement.Value)
                return;

            // A station part under the given parent takes its own point.
            if (baseParent != null && StationPart(list, made, basePos, baseParent, ref given))
                return;
            // With no parent passed, the caller's given transform is the owner to test.
            Transform root = baseParent != null ? baseParent : given;

            // A character standing exactly at the point.
            if (root == null && (root = CharacterAt(basePos)) != null)
                given = root;

            if (root != null)
            {
                // The sound must lie within 0.01 units of the owner's pivot, since 0.01 squared is
                // 0.0001. A sound played anywhere else already has its own point and is left
                // alone.
                if ((basePos - root.position).sqrMagnitude >= 0.0001f)
                    return;
                Character c = root.GetComponent<Character>();
                if (c == null)
                    return;

                // A player's crafting sounds come from the middle of the station.
                if (c is Player player)
                {
                    CraftingStation station = player.GetCurrentCraftingStation();
                    if (station != null && (list == station.m_craftItemEffects || list == station.m_craftItemDoneEffects
                        || list == station.m_craftItemDoneFailEffects))
                    {
                        // given switches to the station even when its middle can't be found, and
                        // the method returns either way.
                        given = station.transform;
                        if (Area.CenterOf(station.transform, out Vector3 centre))
                        {
                            Move(made, root, centre, null);
                            Note(station.name + " middle", made);
                        }
                        return;
                    }
                }

                BaseAI ai = c.GetComponent<BaseAI>();
                // EffectLists are compared by reference, so only the lists this AI itself holds
                // count as creature sounds. For those, every sound is treated as a voice.
                bool creature = ai != null && (list == ai.m_idleSound || list == ai.m_alertedEffects
                    || (ai is MonsterAI m && (list == m.m_wakeupEffects || list == m.m_sleepEffects)));
                Humanoid h = c as Humanoid;
                bool humanoid = h != null && (Attacking(h, list) || ItemSound(h, list) != null);
                if (creature || humanoid)
                {
                    // arm is the hand holding the attacking weapon, or else the hand whose held
                    // item owns this effect. hand falls back to the right hand bone when arm is
                    // null.
                    Transform arm = h != null ? WeaponHand(h, list) ?? ItemSound(h, list) : null;
                    Transform hand = arm ?? h?.GetComponent<VisEquipment>()?.m_rightHand;
                    Transform head = c.m_eye;

                    // The shown weapon model, whose sweep centre a swing is moved to.
                    Transform shape = h != null ? WeaponVisual(h, list) : null;
                    Vector3 sweep = default;
                    // sweep is filled only when weaponSweep is true. Otherwise it stays at zero
                    // and is never read.
                    bool weaponSweep = shape != null && Area.WeaponCenterOf(shape, out sweep);

                    foreach (GameObject obj in made)
                    {
                        ZSFX z = obj != null ? obj.GetComponent<ZSFX>() : null;
                        if (z == null)
                            continue;
                        Kind kind = creature ? Kind.Voice : KindOf(z);

                        // The arc only where the game parented nothing.
                        if (kind == Kind.Limb && weaponSweep)
                        {
                            // MoveOne runs first and marks the source as a localised, non-weapon
                            // event. The lines after it overwrite those flags, so this order must
                            // be kept. Passing shape as the bone makes the sound follow the weapon
                            // model.
                            if (obj.transform.parent == null || obj.transform.parent == root)
                            {
                                MoveOne(obj, root, sweep, shape);
                                if (obj.GetComponent<AudioSource>() is AudioSource arc)
                                {
                                    AcousticFilter.For(arc).WeaponSource = true;
                                    AcousticFilter.For(arc).LocalizedEvent = false;
                                    AcousticFilter.For(arc).ShapeRoot = shape;
                                    AcousticFilter.For(arc).AreaKnown = false;
                                }
                                Note(obj, "weapon sweep -> " + shape.name);
                                continue;
                            }
                        }

                        // Ground sounds get no bone and stay where they spawned. For example, a
                        // humanoid's swing with no weapon sweep goes to hand, or to head if there
                        // is no hand. An unmatched sound goes to arm, else to the right hand for a
                        // player, else to the head.
                        Transform bone = kind switch
                        {
                            Kind.Ground => null,
                            Kind.Limb => hand ?? head,
                            Kind.Voice => head,
                            _ => arm != null ? arm : h is Player ? hand : head,
                        };
                        if (bone == null)
                            continue;
                        MoveOne(obj, root, bone.position, bone);
                        Note(obj, kind + " -> " + bone.name);
                    }
                    return;
                }

                // Otherwise the latched strike point, for its own humanoid only.
                if (h == null || Owner != root)
                    return;
                // The latched bone wins over the latched point. With neither set, nothing moves.
                if (Bone != null)
                {
                    Move(made, root, Bone.position, Bone);
                    Note(Bone.name, made);
                }
                else if (HasPoint)
                {
                    Move(made, root, Point, null);
                    Note("item spot", made);
                }
                return;
            }
            if (given != null || baseParent != null)
                return;

            // A talking NPC: its head.
            if (TalkerAt(basePos, out Transform talker, out Vector3 headAt))
            {
                // given becomes the talker, but the sound is only moved to the head's current
                // position and is not attached to it.
                given = talker;
                Move(made, null, headAt, null);
                Note(talker.name + " head", made);
                return;
            }

            // Reached only for sounds that have no parent and no owner.
            Transform piece = PieceAt(basePos);
            if (piece == null)
                return;

            // A station part first: a smelter's, fermenter's or cooking station's switch or output.
            if (StationPart(list, made, basePos, piece, ref given))
                return;

            // From here on, given is the piece even if no point is found below.
            given = piece;
            bool container = piece.GetComponent<Container>() != null;
            bool door = piece.GetComponent<Door>() != null;

            // A named part first, then hinge, lid, flame or middle.
            if (PartOf(list, piece, out Vector3 spot, out string part))
            {
                Move(made, null, spot, null);
                Note(piece.name + " " + part, made);
                return;
            }
            // Doors are tested before containers, and containers before fireplaces. The label
            // logged below follows the same order, so it names the branch that was taken.
            bool placed = door ? Hinge(piece, out spot)
                : container ? Area.TopOf(piece, out spot)
                : piece.GetComponent<Fireplace>() != null ? Area.FlameOf(piece, out spot)
                : Area.CenterOf(piece, out spot);
            if (!placed)
                return;
            Move(made, null, spot, null);
            Note(piece.name + (door ? " hinge" : container ? " lid"
                : piece.GetComponent<Fireplace>() != null ? " flame" : " middle"), made);
        }

        // Logs where the first sound went, while debugging.
        private static void Note(string where, GameObject[] made)
        {
            // Logs only the first sound object, giving one log line per placement.
            foreach (GameObject obj in made)
            {
                if (obj != null && obj.GetComponent<ZSFX>() != null)
                {
                    Note(obj, where);
                    return;
                }
            }
        }
        private static void Note(GameObject go, string where)
        {
            // Logging stops for good after 60 lines, because s_noted is never reset.
            if (!Plugin.DebugLog.Value || s_noted >= 60)
                return;
            s_noted++;
            Plugin.Log.LogInfo($"[spots] {go.name} -> {where}");
        }
        private static int s_noted;

        private static bool Attacking(Humanoid h, EffectList list)
        {
            // Returns false when there is no current attack or no weapon. Otherwise the list must
            // be, by reference, one of the start, trigger or trail-start effects of either the
            // attack itself or the weapon's shared data.
            Attack a = CurrentAttack(h);
            ItemDrop.ItemData weapon = a?.GetWeapon();
            if (weapon == null)
                return false;
            var shared = weapon.m_shared;
            return list == a.m_startEffect || list == a.m_triggerEffect || list == a.m_trailStartEffect
                || list == shared.m_startEffect || list == shared.m_triggerEffect || list == shared.m_trailStartEffect;
        }

        // The hand holding the attacking weapon, while its model is shown.
        private static Transform WeaponHand(Humanoid h, EffectList list)
        {
            if (!Attacking(h, list))
                return null;
            ItemDrop.ItemData weapon = CurrentAttack(h).GetWeapon();
            // A weapon in neither hand slot gives no hand. The hand is returned only while that
            // side's model instance exists, so a hidden weapon falls through to ItemSound or to
            // the right hand.
            if (weapon != h.RightItem && weapon != h.LeftItem)
                return null;
            VisEquipment vis = h.GetComponent<VisEquipment>();
            if (vis == null)
                return null;
            bool left = weapon == h.LeftItem;
            return (left ? LeftShown(vis) : RightShown(vis)) == null ? null : left ? vis.m_leftHand : vis.m_rightHand;
        }

        // The shown model of the attacking weapon.
        private static Transform WeaponVisual(Humanoid h, EffectList list)
        {
            if (!Attacking(h, list))
                return null;
            ItemDrop.ItemData weapon = CurrentAttack(h).GetWeapon();
            VisEquipment vis = h.GetComponent<VisEquipment>();
            if (vis == null)
                return null;
            // The right side is checked first, and a weapon in neither slot gives null.
            GameObject shown = weapon == h.RightItem ? RightShown(vis)
                : weapon == h.LeftItem ? LeftShown(vis) : null;
            return shown != null ? shown.transform : null;
        }

        // The hand whose held item's hold or build effect this is.
        private static Transform ItemSound(Humanoid h, EffectList list)
        {
            ItemDrop.ItemData item = h.RightItem, off = h.LeftItem;
            // The right-hand item wins: the left one is tested only when the right one doesn't
            // match. Only hold-start and build effects count.
            bool right = item != null && (list == item.m_shared.m_holdStartEffect || list == item.m_shared.m_buildEffect);
            bool left = !right && off != null
                && (list == off.m_shared.m_holdStartEffect || list == off.m_shared.m_buildEffect);
            if (!right && !left)
                return null;
            VisEquipment vis = h.GetComponent<VisEquipment>();
            return vis == null ? null : right ? vis.m_rightHand : vis.m_leftHand;
        }

        private static Transform CharacterAt(Vector3 p)
        {
            // Scans every character and returns the first whose pivot lies within 0.01 units of p.
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && (c.transform.position - p).sqrMagnitude < 0.0001f)
                    return c.transform;
            return null;
        }

        // What a sound is from its name and first clip.
        private static Kind KindOf(ZSFX z)
        {
            // Matching is by substring on the lowercased sound name plus its first clip's name.
            // The lists are checked voice first, then limb, then ground. For example, the text
            // 'sfx_claw_roar' contains both 'claw' and 'roar' and is classed as Voice. Text that
            // matches nothing gives Other.
            string text = z.name.ToLowerInvariant();
            if (z.m_audioClips != null && z.m_audioClips.Length > 0 && z.m_audioClips[0] != null)
                text += " " + z.m_audioClips[0].name.ToLowerInvariant();
            foreach (string w in VoiceWords)
                if (text.Contains(w))
                    return Kind.Voice;
            foreach (string w in LimbWords)
                if (text.Contains(w))
                    return Kind.Limb;
            foreach (string w in GroundWords)
                if (text.Contains(w))
                    return Kind.Ground;
            return Kind.Other;
        }
        private enum Kind { Other, Voice, Limb, Ground }

        private static void Move(GameObject[] made, Transform root, Vector3 at, Transform bone)
        {
            // Only objects carrying a ZSFX are moved; any other spawned object stays put.
            foreach (GameObject obj in made)
                if (obj != null && obj.GetComponent<ZSFX>() != null)
                    MoveOne(obj, root, at, bone);
        }

        private static void MoveOne(GameObject go, Transform root, Vector3 at, Transform bone)
        {
            Transform tr = go.transform;

            // A parent other than the root is the game's own point.
            if (tr.parent != null && tr.parent != root)
                return;
            tr.position = at;

            // Mark it as a localised event.
            if (go.GetComponent<AudioSource>() is AudioSource source)
            {
                // These flags are reset on every move. Place's weapon-sweep branch overwrites them
                // afterwards.
                AcousticFilter.For(source).LocalizedEvent = true;
                AcousticFilter.For(source).WeaponSource = false;
                AcousticFilter.For(source).AreaKnown = false;
            }
            // Without a bone, the sound stays at its new world position. With a bone, reparenting
            // keeps the world position just set.
            if (bone == null)
                return;

            // Networked sounds follow the bone; others are parented to it.
            if (Follow.Networked(go))
                Follow.Track(tr, bone);
            else
                tr.SetParent(bone, true);
            // PlayerSounds.Place runs only when a bone was given, after the sound has been
            // attached to it.
            PlayerSounds.Place(go.GetComponent<ZSFX>(), go.GetComponent<AudioSource>());
        }

        // A point on the door leaf, a little toward the pivot, at the piece's middle height.
        private static bool Hinge(Transform piece, out Vector3 at)
        {
            // The height comes from the piece's centre, or from 1 unit above its pivot when no
            // centre is found. The point starts at the first child named 'door' and moves
            // horizontally toward the pivot by at most 0.15. For example, a child 1.0 from the
            // pivot gives a point 0.85 from it, while a child 0.1 away lands on the pivot.
            bool found = Area.CenterOf(piece, out at);
            float y = found ? at.y : piece.position.y + 1f;
            Transform knob = null;
            foreach (Transform t in piece.GetComponentsInChildren<Transform>(true))
                if (t != piece && t.name == "door") { knob = t; break; }
            if (knob == null)
                return found;
            Vector3 pull = knob.position - piece.position;
            pull.y = 0;
            // 0.0025 is 0.05 squared. A child closer than 0.05 to the pivot gives no usable
            // direction, so the centre result stands.
            if (pull.sqrMagnitude < 0.0025000002f)
                return found;
            Vector3 point = knob.position - pull.normalized * Mathf.Min(0.15f, pull.magnitude);
            at = new Vector3(point.x, y, point.z);
            return true;
        }

        // A piece's own part for the sound: its top, a turret's head, a ship's sail or a lever.
        private static bool PartOf(EffectList list, Transform piece, out Vector3 at, out string part)
        {
            at = default;
            part = null;
            // The checks run in this fixed order and the first matching component decides. The
            // sail and the lever count only when the effect list is that component's own.
            if (piece.GetComponent<PrivateArea>() != null || piece.GetComponent<MapTable>() != null
                || piece.GetComponent<Feast>() != null)
            {
                part = "top";
                return Area.TopOf(piece, out at);
            }
            if (piece.GetComponent<Turret>() is Turret t && t.m_eye != null)
            {
                part = "head";
                at = t.m_eye.transform.position;
                return true;
            }
            if (piece.GetComponent<Ship>() is Ship ship && list == ship.m_changeSailPosEffect
                && ship.m_sailObject != null
                && ship.m_sailObject.GetComponentInChildren<Renderer>() is Renderer s)
            {
                part = "sail";
                // The point is the bounds centre of the first renderer under the sail object.
                at = s.bounds.center;
                return true;
            }
            if (piece.GetComponent<Incinerator>() is Incinerator bonfire && list == bonfire.m_leverEffects
                && bonfire.m_leverAnim != null)
            {
                part = "lever";
                at = bonfire.m_leverAnim.transform.position;
                return true;
            }
            return false;
        }

        private static bool TalkerAt(Vector3 p, out Transform who, out Vector3 head)
        {
            who = null;
            head = default;
            // Unlike PieceAt, this query covers every layer and includes triggers.
            int n = Physics.OverlapSphereNonAlloc(p, 0.5f, RootNear, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider col = RootNear[i];
                if (col == null)
                    continue;
                Transform root = col.transform.root;
                // && binds tighter than ||, so a collider is skipped when its root is more than
                // 0.01 from p, or when the root carries none of the four talking components.
                if ((root.position - p).sqrMagnitude >= 0.0001f || root.GetComponentInChildren<Trader>() == null
                    && root.GetComponentInChildren<NpcTalk>() == null && root.GetComponentInChildren<RandomSpeak>() == null
                    && root.GetComponentInChildren<Odin>() == null)
                    continue;
                Animator anim = root.GetComponentInChildren<Animator>();
                Transform tip = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
                // The first talker found decides. If it has no humanoid head bone, the search ends
                // with false instead of trying the other colliders.
                if (tip == null)
                    return false;
                who = root;
                head = tip.position;
                return true;
            }
            return false;
        }

        // A station's own switch or output for the sound, when it is played at the station's pivot.
        private static bool StationPart(EffectList list, GameObject[] made, Vector3 basePos, Transform station,
            ref Transform given)
        {
            // The sound must lie within 0.01 units of the station's pivot.
            if (station == null || (basePos - station.position).sqrMagnitude > 0.0001f)
                return false;
            Component part = null;
            Smelter smelter = station.GetComponentInChildren<Smelter>();
            if (smelter != null)
            {
                if (list == smelter.m_oreAddedEffects)
                    part = smelter.m_addOreSwitch;
                else if (list == smelter.m_fuelAddedEffects)
                    part = smelter.m_addWoodSwitch;
                else if (list == smelter.m_produceEffects)
                    part = smelter.m_outputPoint;
            }
            // A fermenter is looked up only when the smelter gave no part. For a fermenter, a list
            // that doesn't match clears part.
            Fermenter fermenter = part == null ? station.GetComponentInChildren<Fermenter>() : null;
            if (fermenter != null)
            {
                if (list == fermenter.m_addedEffects)
                    part = fermenter.m_addSwitch;
                else if (list == fermenter.m_tapEffects)
                    part = fermenter.m_outputPoint;
                else
                    part = null;
            }
            // The cooking station is tried only when the object has neither a smelter nor a
            // fermenter.
            CookingStation cooker = part == null && fermenter == null && smelter == null
                ? station.GetComponentInChildren<CookingStation>() : null;
            if (cooker != null && list == cooker.m_fuelAddedEffects)
                part = cooker.m_addFuelSwitch;
            if (part == null)
                return false;
            Collider col = part.GetComponent<Collider>();
            // The centre of the part's collider is preferred over its pivot.
            Vector3 spot = col != null ? col.bounds.center : part.transform.position;
            given = station;
            // The station is passed as root, so sounds the game parented to the station still
            // move.
            Move(made, station, spot, null);
            Note(station.name + " " + part.name, made);
            return true;
        }

        private static Transform PieceAt(Vector3 p)
        {
            // Triggers are ignored and only the layers in Mask count. A full buffer returns null,
            // because hits beyond it are unseen and the single-piece check can't be made.
            int n = Physics.OverlapSphereNonAlloc(p, 0.5f, RootNear, Mask, QueryTriggerInteraction.Ignore);
            if (n == RootNear.Length)
                return null;
            Transform only = null;
            for (int i = 0; i < n; i++)
            {
                Collider c = RootNear[i];
                if (c == null)
                    continue;
                ZNetView netview = c.GetComponentInParent<ZNetView>();
                // The owning object is the nearest networked parent, or else the top of the
                // hierarchy.
                Transform root = netview != null ? netview.transform : c.transform.root;
                if ((root.position - p).sqrMagnitude >= 0.0001f)
                    continue;
                // Characters are skipped. Any other root needs at least one of the five piece
                // components.
                if (root.GetComponent<Character>() != null || root.GetComponent<Piece>() == null
                    && root.GetComponent<Container>() == null && root.GetComponent<Fireplace>() == null
                    && root.GetComponent<Door>() == null && root.GetComponent<CraftingStation>() == null)
                    continue;
                // Boundary sounds sit right on two or three pieces' edges at once; the first hit is not
                // always the piece the sound belongs to.
                if (only != null && only != root)
                    return null;
                only = root;
            }
            return only;
        }

        // Back-slot placement, read from the shared item type: the attach override wins.
        internal static Transform BackSlot(VisEquipment vis, ItemDrop.ItemData item)
        {
            // The attach override wins when it isn't None. Torches and tools share the back tool
            // slot, both two-handed types share one slot, and any other type gives null.
            if (vis == null || item == null)
                return null;
            var shared = item.m_shared;
            var type = shared.m_attachOverride != ItemDrop.ItemData.ItemType.None ? shared.m_attachOverride
                : shared.m_itemType;
            return type switch
            {
                ItemDrop.ItemData.ItemType.Torch => vis.m_backTool,
                ItemDrop.ItemData.ItemType.Bow => vis.m_backBow,
                ItemDrop.ItemData.ItemType.Tool => vis.m_backTool,
                ItemDrop.ItemData.ItemType.Attach_Atgeir => vis.m_backAtgeir,
                ItemDrop.ItemData.ItemType.OneHandedWeapon => vis.m_backMelee,
                ItemDrop.ItemData.ItemType.TwoHandedWeapon => vis.m_backTwohandedMelee,
                ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => vis.m_backTwohandedMelee,
                ItemDrop.ItemData.ItemType.Shield => vis.m_backShield,
                _ => null,
            };
        }
    }
}
