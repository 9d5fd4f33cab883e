// Sound placement (issue 8): each job is the game calling its own method on a scene made for the run; the
// tests read where each sound's AudioSource ends up and what its AcousticFilter holds.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Example.Scene;

namespace ElmeLix.Tests
{
    /// <summary>
    /// Each test gets a new instance, so the ground and a player at (0, 0, -3) are built again
    /// before every test.
    /// </summary>
    public class PlacementTests : Case
    {
        readonly Player me;

        public PlacementTests() { Ground(); me = Player(new Vector3(0f, 0f, -3f)); }

        // A sound prefab as the game ships one: an AudioSource and a ZSFX that plays on awake.
        static GameObject Prefab(string name, float blend = 1f, bool awake = true)
        {
            var go = new GameObject(name);
            go.AddComponent<AudioSource>().spatialBlend = blend;
            ZSFX z = go.AddComponent<ZSFX>();
            z.m_playOnAwake = awake;
            z.m_audioClips = new[] { Noise(name) };
            return Host.Asset(go);
        }

        /// <summary>
        /// An effect list holding one new prefab. The blend argument lets a test start from a flat
        /// sound (0) to watch it become 3D.
        /// </summary>
        static EffectList Fx(string name, float blend = 1f, bool awake = true)
            => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(name, blend, awake) } } };

        // The latest instance of a prefab.
        static ZSFX Made(string name) => Object.FindObjectsByType<ZSFX>(FindObjectsInactive.Include, FindObjectsSortMode.None).Last(z => z.name == name + "(Clone)");
        static AcousticFilter F(ZSFX z) => z.GetComponent<AcousticFilter>();
        static Vector3 At(string name) => Made(name).transform.position;
        static void Frames(int n) { for (int i = 0; i < n; i++) Host.Frame(); }
        /// <summary>
        /// Positions count as equal within 1 cm.
        /// </summary>
        static void Close(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.01f, want + " != " + got);

        static GameObject Block(string name, Vector3 at, Vector3 size)
        {
            GameObject go = Box(name, at, size, Pieces);
            // Setting the collider's centre to half the height puts its base at the block's
            // position. The 1.5 m forge at (3, 0, 0) has its middle at (3, 0.75, 0), where its
            // sound is expected.
            go.GetComponent<BoxCollider>().center = new Vector3(0f, size.y / 2f, 0f);
            go.AddComponent<Piece>();
            return go;
        }

        static Transform Child(Transform parent, string name, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        // A door at the origin (knob 0.5 m out), a chest, a hearth with its loop, a forge and a wolf.
        (Door door, Container chest, ZSFX fire, CraftingStation forge, BaseAI wolf) Camp(bool wolfEye = true)
        {
            // The hearth's loop is the game's prefab, given its inactive filter when the scene loads (Prefabs).
            GameObject loop = Host.Asset(Sound("fire_loop", Vector3.zero, loop: true, play: false).gameObject);
            AccessTools.StaticFieldRefAccess<bool>(typeof(Prefabs), "s_done") = false;
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            AccessTools.StaticFieldRefAccess<bool>(typeof(Prefabs), "s_done") = false;
            Door door = Block("door", Vector3.zero, new Vector3(1.2f, 2.2f, 0.1f)).AddComponent<Door>();
            // The door's child named "door" sits at the knob, 0.5 m to the side and 1 m up.
            Child(door.transform, "door", new Vector3(0.5f, 1f, 0f));
            door.m_openEffects = Fx("sfx_door_open");
            Container chest = Block("chest", new Vector3(1f, 0f, 0f), new Vector3(1f, 0.8f, 0.6f)).AddComponent<Container>();
            chest.m_openEffects = Fx("sfx_chest_open");
            GameObject hearth = Block("hearth", new Vector3(-2f, 0f, 0f), new Vector3(1f, 0.4f, 1f));
            hearth.AddComponent<Fireplace>();
            // The light on "flame", 0.6 m above the hearth, is where the test expects the fire's
            // loop to end up.
            Child(hearth.transform, "flame", new Vector3(0f, 0.6f, 0f)).gameObject.AddComponent<Light>();
            ZSFX fire = Object.Instantiate(loop, hearth.transform.position, Quaternion.identity, hearth.transform).GetComponent<ZSFX>();
            CraftingStation forge = Block("forge", new Vector3(3f, 0f, 0f), new Vector3(2f, 1.5f, 1f)).AddComponent<CraftingStation>();
            forge.m_craftItemDoneEffects = Fx("sfx_craft");
            var wolf = new GameObject("wolf");
            wolf.transform.position = new Vector3(4f, 0f, 4f);
            Character c = wolf.AddComponent<Character>();
            // Without an eye, the wolf has no head to parent its sounds to. The follow test uses
            // that case.
            if (wolfEye) c.m_eye = Child(wolf.transform, "head", new Vector3(0f, 0.8f, 0.6f));
            BaseAI ai = wolf.AddComponent<BaseAI>();
            ai.m_idleSound = Fx("sfx_wolf_idle");
            ai.m_idleSoundChance = 1f;
            ai.m_alertedEffects = Fx("sfx_wolf_alerted");
            // One frame lets the new objects start before any sound is played.
            Host.Frame();
            return (door, chest, fire, forge, ai);
        }

        // What the game does: the player opens the door and crafts at the forge (InventoryGui plays the
        // station's effect at the player), the hearth's loop starts.
        void Use((Door door, Container chest, ZSFX fire, CraftingStation forge, BaseAI wolf) camp)
        {
            me.Interact(camp.door.gameObject, false, false);
            me.SetCraftingStation(camp.forge);
            // The craft effect is created at the player, not at the forge, so moving it to the
            // station is the plug-in's own doing.
            camp.forge.m_craftItemDoneEffects.Create(me.transform.position, Quaternion.identity);
            camp.fire.Play();
            Frames(10);
        }

        [Fact]
        public void EffectsComeFromTheDoorsHingeTheStationsMiddleAndTheFiresFlame()
        {
            var camp = Camp();
            Use(camp);
            // The door's sound is moved off its origin and takes the door as its shape root.
            Close(new Vector3(0.35f, 1.1f, 0f), At("sfx_door_open"));
            Assert.Same(camp.door.transform, F(Made("sfx_door_open")).ShapeRoot);
            Assert.True(F(Made("sfx_door_open")).LocalizedEvent);
            Close(new Vector3(3f, 0.75f, 0f), At("sfx_craft"));
            Close(new Vector3(-2f, 0.6f, 0f), camp.fire.transform.position);
        }

        [Fact]
        public void WithPlacementOffEachSoundStaysWhereTheGamePlaysIt()
        {
            // Placement is switched off before the camp is built, so every effect below is created
            // with it off.
            Plugin.Placement.Value = false;
            var camp = Camp();
            me.m_equipEffects = Fx("sfx_equip", 0f);
            Use(camp);
            me.Interact(camp.chest.gameObject, false, false);
            camp.wolf.DoIdleSound(10f);
            me.EquipItem(new ItemDrop.ItemData());
            Fell(true);
            Creak();
            Raise();
            // The wolf moves after its idle sound is made; with placement off, the sound must stay
            // at (4, 0, 4).
            camp.wolf.transform.position += Vector3.right * 2f;
            Frames(2);
            Close(Vector3.zero, At("sfx_door_open"));
            Close(camp.chest.transform.position, At("sfx_chest_open"));
            WiresStackify.StackifyEffects.PlayContainerOpening(camp.chest);
            // With placement off, the stacking plugin's opening is placed by that plugin: 2 m from
            // the listener toward the chest, or at the chest if it is closer.
            Close(Vector3.MoveTowards(Hearing.At, camp.chest.transform.position, 2f), At("sfx_chest_open"));
            // The tree's fall stays where it was created: 3 m above the tree at (5, 0, 5), not on
            // the log.
            Close(new Vector3(5f, 3f, 5f), At("sfx_tree_fall"));
            Assert.Null(Made("sfx_creak").transform.parent);
            Close(new Vector3(2f, 0f, 0f), At("sfx_raise"));
            Close(me.transform.position, At("sfx_craft"));
            Close(new Vector3(-2f, 0f, 0f), camp.fire.transform.position);
            Close(new Vector3(4f, 0f, 4f), At("sfx_wolf_idle"));
            // The flat equip sound keeps a spatial blend of 0 with placement off.
            Assert.Equal(0f, Made("sfx_equip").GetComponent<AudioSource>().spatialBlend);
        }

        [Fact]
        public void AnUnparentedSoundFollowsItsMovingOwnerUntilTheOwnerIsGone()
        {
            BaseAI wolf = Camp(wolfEye: false).wolf;
            wolf.DoIdleSound(10f);
            // The wolf has no eye here, so its idle sound has no parent and can only follow by
            // being moved.
            Assert.Null(Made("sfx_wolf_idle").transform.parent);
            wolf.transform.position += Vector3.right * 2f;
            Frames(1);
            Close(new Vector3(6f, 0f, 4f), At("sfx_wolf_idle"));
            // Once the wolf is inactive, moving it again must leave the sound at its last place,
            // (6, 0, 4).
            wolf.gameObject.SetActive(false);
            wolf.transform.position += Vector3.right * 2f;
            Frames(1);
            Close(new Vector3(6f, 0f, 4f), At("sfx_wolf_idle"));
        }

        [Fact]
        public void AnItemsSoundsComeFromTheBackSlotTheHelmetThePickedSpotAndTheHand()
        {
            var vis = me.gameObject.AddComponent<VisEquipment>();
            vis.m_rightHand = Child(me.transform, "hand_r", new Vector3(0.4f, 1.1f, 0.2f));
            vis.m_helmet = Child(me.transform, "helmet", new Vector3(0f, 1.8f, 0f));
            vis.m_backMelee = Child(me.transform, "back_melee", new Vector3(0.2f, 1.3f, -0.3f));
            me.m_equipEffects = Fx("sfx_equip");
            me.m_unequipEffects = Fx("sfx_unequip");
            me.m_pickupEffects = Fx("sfx_pickup");
            me.m_dropEffects = Fx("sfx_drop");
            var sword = new GameObject("sword");
            sword.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            ItemDrop.ItemData item = sword.GetComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = Host.Asset(sword);
            me.EquipItem(item, false);
            me.UnequipItem(item);
            // Unequipping a one-handed weapon puts its sound on the back melee slot.
            Assert.Same(vis.m_backMelee, Made("sfx_unequip").transform.parent);
            me.UseItem(item, true);
            Assert.Same(vis.m_helmet, Made("sfx_equip").transform.parent);
            GameObject lying = Object.Instantiate(sword, new Vector3(1f, 0.2f, -2f), Quaternion.identity);
            lying.GetComponent<ItemDrop>().m_itemData = item;
            me.Pickup(lying);
            // The pickup sound stays where the item lay, (1, 0.2, -2), not at the player.
            Close(new Vector3(1f, 0.2f, -2f), At("sfx_pickup"));
            me.DropItem(item);
            Assert.Same(vis.m_rightHand, Made("sfx_drop").transform.parent);
        }

        [Fact]
        public void AnAttacksSwingComesFromTheShownWeaponAndItsStartFromTheHand()
        {
            var vis = me.gameObject.AddComponent<VisEquipment>();
            vis.m_rightHand = Child(me.transform, "hand_r", new Vector3(0.4f, 1.1f, 0.2f));
            var sword = new GameObject("sword");
            // The collider's centre is 0.5 m up the blade; the swing's position is taken from it.
            sword.AddComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
            ItemDrop.ItemData item = sword.AddComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = Host.Asset(sword);
            item.m_shared.m_triggerEffect = Fx("sfx_sword_swing");
            me.EquipItem(item, false);
            // The game's state while the swing runs: the humanoid's current attack, made with this weapon.
            var attack = new Attack { m_startEffect = Fx("sfx_sword_start") };
            AccessTools.Field(typeof(Attack), "m_weapon").SetValue(attack, item);
            // The attack's weapon and the humanoid's current attack are private fields, set
            // directly to match the state during a swing.
            AccessTools.Field(typeof(Humanoid), "m_currentAttack").SetValue(me, attack);
            attack.m_startEffect.Create(me.transform.position, me.transform.rotation, me.transform);
            item.m_shared.m_triggerEffect.Create(me.transform.position, me.transform.rotation);
            Assert.Same(vis.m_rightHand, Made("sfx_sword_start").transform.parent);
            Transform shown = vis.m_rightHand.GetChild(0);
            AcousticFilter f = F(Made("sfx_sword_swing"));
            Assert.Same(shown, f.transform.parent);
            // The hand is at the player (0, 0, -3) plus (0.4, 1.1, 0.2), which is (0.4, 1.1,
            // -2.8). Adding the collider's 0.5 m offset gives (0.4, 1.6, -2.8).
            Close(new Vector3(0.4f, 1.6f, -2.8f), At("sfx_sword_swing"));
            Assert.True(f.WeaponSource);
            Assert.Same(shown, f.ShapeRoot);
        }

        [Fact]
        public void AStationsSoundComesFromThePartThatWasUsed()
        {
            Smelter smelter = Block("smelter", new Vector3(6f, 0f, 0f), new Vector3(1.5f, 2f, 1.5f)).AddComponent<Smelter>();
            // The ore slot is a child box at local (0, 1.8, 0.7), so it lies at (6, 1.8, 0.7) in
            // the world. The ore sound is expected there.
            smelter.m_addOreSwitch = Box("ore_slot", new Vector3(0f, 1.8f, 0.7f), new Vector3(0.4f, 0.2f, 0.4f), Pieces, smelter.transform).AddComponent<Switch>();
            smelter.m_oreAddedEffects = Fx("sfx_ore_added");
            Fermenter vat = Block("fermenter", new Vector3(-6f, 0f, 0f), new Vector3(1f, 1f, 1f)).AddComponent<Fermenter>();
            vat.m_outputPoint = Child(vat.transform, "tap", new Vector3(0f, 0.3f, 0.6f));
            vat.m_tapEffects = Fx("sfx_tap");
            Host.Frame();
            // The game plays them at the station: the smelter's loose, the fermenter's under it.
            smelter.m_oreAddedEffects.Create(smelter.transform.position, Quaternion.identity);
            vat.m_tapEffects.Create(vat.transform.position, Quaternion.identity, vat.transform);
            // The ore sound is moved to the slot and shaped by the whole smelter. The tap sound is
            // moved to the output point under the fermenter.
            Close(new Vector3(6f, 1.8f, 0.7f), At("sfx_ore_added"));
            Assert.Same(smelter.transform, F(Made("sfx_ore_added")).ShapeRoot);
            Close(new Vector3(-6f, 0.3f, 0.6f), At("sfx_tap"));
        }

        [Fact]
        public void ASoundYouCauseIsMarkedYoursWithWhereYouTouched()
        {
            GameObject wall = Piece(new GameObject("hut"), new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 0.2f), WearNTear.MaterialType.Stone);
            wall.GetComponent<WearNTear>().m_destroyedEffect = Fx("sfx_wall_break");
            Host.Frame();
            // RemovePiece must succeed for the destroyed effect to be created. The wall is the
            // only piece in front of the player.
            Assert.True(me.RemovePiece());
            AcousticFilter f = F(Made("sfx_wall_break"));
            Assert.True(f.MadeByYou);
            Assert.True(f.Touch.Now(out Vector3 touched));
            // The wall's near face is at z = -0.1, and the touch is at 1.6 m on that face,
            // straight ahead of the player at (0, 0, -3).
            Close(new Vector3(0f, 1.6f, -0.1f), touched);
        }

        [Fact]
        public void ARepairsSoundIsMarkedYoursWithWhereYouTouchedThePiece()
        {
            GameObject wall = Piece(new GameObject("hut"), new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f), WearNTear.MaterialType.Wood);
            wall.GetComponent<Piece>().m_placeEffect = Fx("sfx_repair");
            // Damaged, as a hit leaves it.
            AccessTools.Field(typeof(WearNTear), "m_healthPercentage").SetValue(wall.GetComponent<WearNTear>(), 0.5f);
            Host.Frame();
            me.Repair(wall.GetComponent<Piece>());
            AcousticFilter f = F(Made("sfx_repair"));
            Assert.True(f.MadeByYou);
            Assert.Same(wall.transform, f.Touch.On);
            Assert.True(f.Touch.Now(out Vector3 touched));
            Close(new Vector3(0f, 1.6f, -0.1f), touched);
        }

        [Fact]
        public void YourFlatSoundsBecome3DAtYouAndAreRestoredWhenThePluginStops()
        {
            me.m_equipEffects = Fx("sfx_equip", 0f);
            me.m_skillLevelupEffects = Fx("sfx_levelup", 0f);
            me.EquipItem(new ItemDrop.ItemData());
            // The level-up effect is also flat, but it is marked a cue and must keep a blend of 0.
            me.m_skillLevelupEffects.Create(me.transform.position, Quaternion.identity);
            AudioSource src = Made("sfx_equip").GetComponent<AudioSource>();
            Assert.Equal(1f, src.spatialBlend);
            Assert.Same(me.transform, F(Made("sfx_equip")).Player);
            // A cue is what you hear for yourself: it stays flat.
            Assert.True(F(Made("sfx_levelup")).Cue);
            Assert.Equal(0f, Made("sfx_levelup").GetComponent<AudioSource>().spatialBlend);
            // Destroying the plug-in's object and clearing the reference must restore the equip
            // sound's blend to 0 after one frame.
            Object.Destroy(Plugin.gameObject);
            Plugin = null;
            Host.Frame();
            Assert.Equal(0f, src.spatialBlend);
        }

        // A moving cart whose animation event plays a creak at its wheel (the engine calls the private Effect).
        static Transform Creak()
        {
            var cart = new GameObject("cart");
            cart.AddComponent<Rigidbody>();
            Transform wheel = Child(cart.transform, "wheel", new Vector3(1f, 0.5f, 0f));
            AnimationEffect fx = cart.AddComponent<AnimationEffect>();
            Host.Frame();
            // The event's stringParameter names the "wheel" child, and the creak is expected to be
            // parented there.
            AccessTools.Method(typeof(AnimationEffect), "Effect").Invoke(fx, new object[] { new AnimationEvent { objectReferenceParameter = Prefab("sfx_creak"), stringParameter = "wheel" } });
            return wheel;
        }

        [Fact]
        public void AnAnimationsSoundFollowsTheMovingObject()
        {
            Transform wheel = Creak();
            Assert.Same(wheel, Made("sfx_creak").transform.parent);
            wheel.parent.position += Vector3.forward * 5f;
            Close(wheel.position, At("sfx_creak"));
        }

        // The game's tree: its destroyed effect made against the stump, then the log spawned in that frame or later.
        static Transform Fell(bool sameFrame)
        {
            var tree = new GameObject("tree");
            tree.transform.position = new Vector3(5f, 0f, 5f);
            TreeBase stump = tree.AddComponent<TreeBase>();
            stump.m_destroyedEffect = Fx("sfx_tree_fall");
            var log = new GameObject("log");
            log.AddComponent<Rigidbody>();
            log.AddComponent<TreeLog>();
            Host.Asset(log);
            Host.Frame();
            // The effect is made 3 m above the tree and parented to it. Depending on sameFrame,
            // the log is spawned in the same frame or after one more.
            stump.m_destroyedEffect.Create(tree.transform.position + Vector3.up * 3f, tree.transform.rotation, tree.transform);
            if (!sameFrame) Host.Frame();
            // The log spawns 4 m above the tree. In the same frame, the sound moves onto it.
            return Object.Instantiate(log, tree.transform.position + Vector3.up * 4f, Quaternion.identity).transform;
        }

        [Fact]
        public void AFelledTreesFragmentsSoundOnTheLogAndFollowIt()
        {
            Transform log = Fell(true);
            Close(log.position, At("sfx_tree_fall"));
            Assert.Same(log, F(Made("sfx_tree_fall")).ShapeRoot);
            log.position += new Vector3(0f, -3f, 2f);
            Frames(1);
            Close(log.position, At("sfx_tree_fall"));
        }

        [Fact]
        public void FragmentsOfAnEarlierFrameStayWhereTheyWereMade()
        {
            // With a frame between the effect and the log, the sound stays 3 m above the tree.
            Fell(false);
            Close(new Vector3(5f, 3f, 5f), At("sfx_tree_fall"));
        }

        [Fact]
        public void ACreaturesIdleAndAlertedSoundsBelongToItsHead()
        {
            BaseAI wolf = Camp().wolf;
            wolf.DoIdleSound(10f);
            wolf.SetAlerted(true);
            Transform head = wolf.GetComponent<Character>().m_eye;
            foreach (string s in new[] { "sfx_wolf_idle", "sfx_wolf_alerted" })
            {
                Assert.Same(head, Made(s).transform.parent);
                // Both sounds are parented to the head but shaped by the whole wolf.
                Assert.Same(wolf.transform, F(Made(s)).ShapeRoot);
            }
        }

        [Fact]
        public void AChestsOpeningComesFromItsTopShapedByTheChest()
        {
            Container chest = Camp().chest;
            me.Interact(chest.gameObject, false, false);
            // The chest is 0.8 m tall with its base at y 0, so (1, 0.8, 0) is its top. Unlike the
            // door's, this sound is not a localized event.
            Close(new Vector3(1f, 0.8f, 0f), At("sfx_chest_open"));
            Assert.Same(chest.transform, F(Made("sfx_chest_open")).ShapeRoot);
            Assert.False(F(Made("sfx_chest_open")).LocalizedEvent);
        }

        // The player places a terrain op raising the ground by 0.5 m at (2, 0, 0).
        void Raise()
        {
            var ground = new GameObject("heightmap");
            ground.AddComponent<Heightmap>();
            ground.AddComponent<TerrainComp>();
            var raise = new GameObject("raise");
            TerrainOp op = raise.AddComponent<TerrainOp>();
            op.m_settings.m_raise = true;
            op.m_settings.m_raiseDelta = 0.5f;
            op.m_onPlacedEffect = Fx("sfx_raise");
            Host.Asset(raise);
            // The placed op raises the ground by 0.5 m at (2, 0, 0).
            me.PlacePiece(raise.AddComponent<Piece>(), new Vector3(2f, 0f, 0f), Quaternion.identity);
        }

        [Fact]
        public void ARaisingTerrainOpsSoundSitsOnTheRaisedGround()
        {
            Raise();
            // 0.5 m raised, 0.16 m above it.
            Close(new Vector3(2f, 0.66f, 0f), At("sfx_raise"));
        }

        // AudioMan's ambient one-shots (7 m from the listener) and lava sounds (within 5 m, on ash lands).
        static void Ambients(bool lava)
        {
            AudioMan am = AudioMan.instance;
            // Setting the minimum and maximum distance to 7 m puts each ambient exactly 7 m from
            // the listener. Intervals of 0.5 s make several due within the 31 frames.
            am.m_randomAmbients.Add(Prefab("sfx_bird", 1f, false));
            am.m_randomMinDistance = am.m_randomMaxDistance = 7f;
            am.m_randomAmbientInterval = am.m_lavaAmbientInterval = 0.5f;
            am.m_lavaAmbientRange = 5f;
            // Lava only plays over a heightmap whose biome is AshLands, within the 5 m range.
            if (lava) { am.m_lavaAmbient = Prefab("sfx_lava", 1f, false); new GameObject("ash").AddComponent<Heightmap>().m_biome = Heightmap.Biome.AshLands; }
            Frames(31);
            // The lists are cleared after the frames run, so no further ambients are made later in
            // the test.
            am.m_randomAmbients.Clear();
            am.m_lavaAmbient = null;
        }

        [Fact]
        public void AmbientsAreMarkedAtTheirStartAndABirdIsMovedUpIntoTheOpenAir()
        {
            // A roof 30 m across over the player: the first post (7 m out) is over it, near the listener.
            Piece(new GameObject("roof"), new Vector3(0f, 3f, -3f), new Vector3(30f, 0.2f, 30f), WearNTear.MaterialType.Wood);
            AudioProvenance.Summary();
            Ambients(true);
            Assert.Equal("producer calls: random ambience 1, positional lava 1", AudioProvenance.Summary());
            Assert.True(F(Made("sfx_bird")).WorldRandomAmbient);
            Frames(10);
            Vector3 off = At("sfx_bird") - Hearing.At;
            Assert.Equal(11f, new Vector2(off.x, off.z).magnitude, 2);
            // 4.1 is 1 m above the roof's top at 3.1.
            Assert.Equal(4.1f, At("sfx_bird").y, 2);
            Assert.True(Made("sfx_bird").GetComponent<AudioSource>().isPlaying);
        }

        [Fact]
        public void AFarSoundKeepsItsPitch()
        {
            // At 29 m the sound is far off, and its pitch must stay 1 both before and after two
            // frames.
            ZSFX far = Sound("far", new Vector3(0f, 1.6f, 29f));
            Assert.Equal(1f, far.GetComponent<AudioSource>().pitch);
            Frames(2);
            Assert.Equal(1f, far.GetComponent<AudioSource>().pitch);
        }

        [Fact]
        public void AShortAmbientIsLetFinish()
        {
            Ambients(false);
            ZSFX bird = Made("sfx_bird");
            Assert.False(bird.m_fadeOutOnAwake);
            // The game would cut it at 1.5 s; its 1 s clip plays out, plus 2 s.
            Frames(150);
            Assert.True(bird != null);
            Frames(40);
            Assert.True(bird == null);
        }

        [Fact]
        public void EverySoundPrefabCarriesAnInactiveFilterSoItsInstancesHaveOne()
        {
            // s_done is cleared on both sides of making the ZNetScene, so the prefab made here is
            // seen by its pass.
            AccessTools.StaticFieldRefAccess<bool>(typeof(Prefabs), "s_done") = false;
            GameObject prefab = Prefab("sfx_any", 1f, false);
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            AccessTools.StaticFieldRefAccess<bool>(typeof(Prefabs), "s_done") = false;
            // The prefab's filter is inactive, yet an instance made from it still carries a
            // filter.
            Assert.False(prefab.GetComponent<AcousticFilter>().Active);
            Assert.NotNull(Object.Instantiate(prefab).GetComponent<AcousticFilter>());
        }

        [Fact]
        public void TheStackingPluginsOpeningComesFromTheChestsTopShapedByIt()
        {
            Container chest = Block("chest", new Vector3(8f, 0f, 0f), new Vector3(1f, 0.8f, 0.6f)).AddComponent<Container>();
            chest.m_openEffects = Fx("sfx_chest_open");
            Host.Frame();
            // The stacking plugin's own opening call must be moved to the chest's top at (8, 0.8,
            // 0) and shaped by the chest.
            WiresStackify.StackifyEffects.PlayContainerOpening(chest);
            Close(new Vector3(8f, 0.8f, 0f), At("sfx_chest_open"));
            Assert.Same(chest.transform, F(Made("sfx_chest_open")).ShapeRoot);
            // Outside an opening the plug-in's own answers stand, and other sounds are not the chest's.
            Close(new Vector3(0f, 1.6f, -1f), WiresStackify.StackifyEffects.Near(new Vector3(0f, 1.6f, 8f)));
            // A sound made after the opening has either no filter or no shape root, so the chest
            // does not carry over to it.
            Assert.Null(F(Sound("later", new Vector3(8f, 1f, 0f)))?.ShapeRoot);
        }
    }
}
