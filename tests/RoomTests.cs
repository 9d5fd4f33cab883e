// Room reverb and the game hooks beside it (issue 5), run from the plug-in's start: the reverb zone
// the rays drive, the game's zones it suspends and gives back, the indoor, pause and listener hooks
// and the debug log.
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using static Example.Scene;

namespace ElmeLix.Tests
{
    public class RoomTests : Case
    {
        /// <summary>
        /// Finds the plug-in's own reverb zone by its name among all zones, inactive ones included,
        /// so a disabled zone is still found; null means the zone was never made, which the
        /// reverb-off test relies on.
        /// </summary>
        static AudioReverbZone Zone() => Array.Find(UnityEngine.Object.FindObjectsByType<AudioReverbZone>(FindObjectsInactive.Include, FindObjectsSortMode.None), r => r.name == "ElmeLixZone");

        // Stands the listener (the camera) at `at` and paces 20 cm to and fro, as a player looking
        // about does, so the room is measured every 0.2 s until the zone's smoothing has settled.
        static (int Room, float Decay, int HF, float HFRatio, int Reverb) Settle(Vector3 at)
        {
            Transform cam = GameCamera.instance.transform;
            // The x offset alternates between 0 and 0.2 because i % 2 is 0 or 1, so the camera
            // moves on every one of the 24 steps; a listener that stands still is not measured
            // again, as the scheduled count in the placed-locations test shows.
            for (int i = 0; i < 24; i++) { cam.position = at + new Vector3(i % 2 * 0.2f, 0f, 0f); Run(13); }
            AudioReverbZone z = Zone();
            // Without a zone the result is the default tuple of zeros, so the assertions on it
            // fail instead of throwing.
            return z == null ? default : (z.room, z.decayTime, z.roomHF, z.decayHFRatio, z.reverb);
        }

        /// <summary>
        /// Head height 1.6 m above the origin, inside the hut that most tests build there.
        /// </summary>
        static readonly Vector3 Ear = new Vector3(0f, 1.6f, 0f);

        // A game object carrying a sound and a reverb zone of the game's, as locations and dungeon rooms do.
        static GameObject Carrier(string name)
        {
            // The sound and the zone sit on a child rather than on the root, so the checks below
            // must reach them with GetComponentInChildren.
            var go = new GameObject(name);
            var child = new GameObject("sfx");
            child.transform.SetParent(go.transform, false);
            child.AddComponent<AudioSource>();
            child.AddComponent<AudioReverbZone>();
            return go;
        }

        [Fact]
        public void ClosedRoomsRingBySizeAndMaterialAndTheOpenIsDry()
        {
            Ground();
            // The huts stand 100 m apart so each Settle hears one room alone: this one and the
            // wood hut share a size and differ in material, and the next one differs in size.
            Hut(Vector3.zero, 6f, 3f, false);
            Hut(new Vector3(100f, 0f, 0f), 12f, 5f, false);
            Hut(new Vector3(-100f, 0f, 0f), 6f, 3f, false, WearNTear.MaterialType.Wood);
            Player(Vector3.zero);
            var stone = Settle(Ear);
            var large = Settle(new Vector3(100f, 1.6f, 0f));
            var wood = Settle(new Vector3(-100f, 1.6f, 0f));
            // 100 m along z clears every hut, so this stands for open ground.
            var open = Settle(new Vector3(0f, 1.6f, -100f));
            Assert.True(stone.Room > -600 && stone.Decay > 0.2f, stone.ToString());
            // The larger hut has to ring at least 30 % longer than the small stone one.
            Assert.True(large.Decay > stone.Decay * 1.3f, large + " vs " + stone);
            // Wood has to damp the highs: roomHF more than 100 lower and a smaller decayHFRatio
            // than stone.
            Assert.True(wood.HF < stone.HF - 100 && wood.HFRatio < stone.HFRatio, wood + " vs " + stone);
            Assert.True(open.Room < -2000 && open.Reverb < -2000, open.ToString());
        }

        [Fact]
        public void ReverbStrengthZeroSilencesTheRoomAndTwoRaisesIt()
        {
            Ground();
            Hut(Vector3.zero, 6f, 3f, false);
            Player(Vector3.zero);
            var normal = Settle(Ear);
            Plugin.ReverbStrength.Value = 0f;
            var none = Settle(Ear);
            // -10000 is the bottom of the zone's room range, so strength 0 must drive the room
            // level right down to it.
            Assert.True(none.Room == -10000 && none.Reverb < -9900, none.ToString());
            Plugin.ReverbStrength.Value = 2f;
            var raised = Settle(Ear);
            // Doubling the strength has to lift both levels, the reverb level by more than 500
            // over strength 1.
            Assert.True(raised.Room > normal.Room && raised.Reverb > normal.Reverb + 500, raised + " vs " + normal);
        }

        [Fact]
        public void PlacedLocationsAndDungeonRoomsLoseTheirZonesAndTheRoomIsMeasuredAgain()
        {
            Ground();
            Player(Vector3.zero);
            Run(30);
            // Two equal runs with no change in between must leave the scheduled count where it
            // was.
            int casts = RoomStats.Scheduled;
            Run(30);
            Assert.Equal(casts, RoomStats.Scheduled);         // standing still: nothing to measure
            GameObject location = Carrier("location");
            location.AddComponent<Location>();
            GameObject prefab = Carrier("room");
            prefab.AddComponent<global::Room>();
            Host.Asset(prefab);
            // Calls the game's private DungeonGenerator.PlaceRoom by reflection, as a dungeon
            // places a room, so the check lands on the placed copy of the prefab registered
            // through Host.Asset.
            var placed = (global::Room)AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom").Invoke(new GameObject("dungeon").AddComponent<DungeonGenerator>(),
                new object[] { new DungeonDB.RoomData { m_room = prefab.GetComponent<global::Room>() }, new Vector3(0f, 0f, 20f), Quaternion.identity, null, ZoneSystem.SpawnMode.Full });
            foreach (GameObject go in new[] { location, placed.gameObject })
            {
                // Each carrier must have both its game zone disabled and its AcousticFilter
                // inactive.
                Assert.False(go.GetComponentInChildren<AudioReverbZone>().enabled);
                Assert.False(go.GetComponentInChildren<AcousticFilter>().Active);
            }
            Run(30);
            // Once the game zones are suspended the room has to be measured again, so the count
            // must rise.
            Assert.True(RoomStats.Scheduled > casts);
        }

        [Fact]
        public void IndoorHoldsOnlyInsideAShield()
        {
            Ground();
            Player(Vector3.zero);
            AudioMan man = AudioMan.instance;
            Func<bool> indoor = () => Traverse.Create(man).Field("m_indoor").GetValue<bool>();
            // Without a shield nearby the call to turn indoor on is refused.
            man.SetIndoor(true);
            Assert.False(indoor());
            new GameObject("shield").AddComponent<ShieldGenerator>();
            man.SetIndoor(true);
            Assert.True(indoor());
            // The player is moved 50 m away; with RoomReverb off, the same call is then accepted
            // again.
            global::Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 50f);
            Plugin.RoomReverb.Value = false;                  // the game's own rule again
            man.SetIndoor(true);
            Assert.True(indoor());
        }

        [Fact]
        public void ThePauseMenuKeepsTheGameSnapshot()
        {
            Ground();
            Player(Vector3.zero);
            AudioMan man = AudioMan.instance;
            // Fresh snapshots give Assert.Same two distinct objects to tell apart.
            man.m_defaultSnapshot = new AudioMixerSnapshot();
            man.m_menuSnapshot = new AudioMixerSnapshot();
            // With a menu whose root is set, the current snapshot must still be the game's.
            new GameObject("menu").AddComponent<global::Menu>().m_root = new GameObject("root");
            Run(2);
            Assert.Same(man.m_defaultSnapshot, Traverse.Create(man).Field("m_currentSnapshot").GetValue<AudioMixerSnapshot>());
            // Once a FejdStartup exists, the menu snapshot has to take over.
            new GameObject("main menu").AddComponent<FejdStartup>();
            Run(2);
            Assert.Same(man.m_menuSnapshot, Traverse.Create(man).Field("m_currentSnapshot").GetValue<AudioMixerSnapshot>());
        }

        [Fact]
        public void TheListenerStaysAtTheCamera()
        {
            Ground();
            Player(Vector3.zero);
            // The ear is the AudioListener beneath the camera, not the camera itself.
            Transform cam = GameCamera.instance.transform, ear = cam.GetComponentInChildren<AudioListener>().transform;
            cam.position = new Vector3(0f, 3f, -4f);
            Run(1);
            Assert.Equal(cam.position, ear.position);
            Plugin.Enabled.Value = false;
            Run(1);
            // With the plug-in off, the listener goes back to the player's eye point.
            Assert.Equal(global::Player.m_localPlayer.GetEyePoint(), ear.position);
        }

        [Fact]
        public void TheDebugLogReportsEveryThreeSeconds()
        {
            Ground();
            Hut(Vector3.zero, 6f, 3f, false);
            Player(Vector3.zero);
            Plugin.DebugLog.Value = true;
            ZSFX fire = Sound("fire", new Vector3(1f, 1f, 1f), null, true);
            var log = new StringWriter();
            // Console output is captured; the finally block restores it so that a failing run
            // leaves no writer in place for later tests.
            TextWriter was = Console.Out;
            Console.SetOut(log);
            try { Run(400, fire); }
            finally { Console.SetOut(was); }
            string text = log.ToString();
            // Splitting on the marker gives one piece more than it has matches, so at least 3
            // pieces means at least two reports.
            Assert.True(text.Split("[acoustics] now: inside").Length >= 3);    // 6.7 s standing still: twice at least
            foreach (string part in new[] { "[acoustics] space: enclosed 100 %", "main thread: room ticks", "playing, audio thread", "room rays scheduled", "[acoustics.trace] #1 name=fire" })
                Assert.True(text.Contains(part), part);
        }

        [Fact]
        public void TheGameZonesComeBackAsTheyWereWhenReverbOrThePlugInGoesOff()
        {
            Ground();
            Hut(Vector3.zero, 6f, 3f, false);
            Player(Vector3.zero);
            // One game zone starts enabled and one disabled, so giving them back must restore each
            // one's own state rather than turning every zone on.
            AudioReverbZone cave = new GameObject("cave").AddComponent<AudioReverbZone>(), off = new GameObject("off").AddComponent<AudioReverbZone>();
            off.enabled = false;
            // The same checks run twice, first switching RoomReverb and then the whole plug-in;
            // each pass switches its setting back on so the next one starts from the same state.
            foreach (Action<bool> set in new Action<bool>[] { v => Plugin.RoomReverb.Value = v, v => Plugin.Enabled.Value = v })
            {
                Run(30);
                Assert.True(Zone().enabled && !cave.enabled && !off.enabled);
                set(false);
                Run(30);
                Assert.True(!Zone().enabled && cave.enabled && !off.enabled);
                set(true);
            }
            Run(30);
            Assert.False(cave.enabled);
            // Destroying the plug-in object and letting one frame pass must hand the suspended
            // cave zone back while the disabled one stays off.
            UnityEngine.Object.Destroy(Plugin.gameObject);    // quitting
            Plugin = null;
            Host.Frame();
            Assert.True(cave.enabled && !off.enabled);
        }

        [Fact]
        public void WithReverbOffMufflingStillMeasuresButEveryGameZoneStaysOn()
        {
            Ground();
            Hut(Vector3.zero, 6f, 3f, false);
            // The player and the listener start in the open, 100 m from the hut.
            Player(new Vector3(0f, 0f, -100f));
            Plugin.RoomReverb.Value = false;
            AudioReverbZone cave = new GameObject("cave").AddComponent<AudioReverbZone>();
            Settle(new Vector3(0f, 1.6f, -100f));
            // In the open, the enclosure stays under 0.2 even with reverb off.
            Assert.True(Room.Enclosure < 0.2f);
            GameObject location = Carrier("location");
            location.AddComponent<Location>();
            // Moving the listener into the hut has to raise the enclosure past 0.9, so measuring
            // goes on for muffling.
            GameCamera.instance.transform.position = Ear;
            Run(30);
            Assert.True(Room.Enclosure > 0.9f);
            // With reverb off from the start, every game zone stays on and the plug-in's zone is
            // never made.
            Assert.True(cave.enabled && location.GetComponentInChildren<AudioReverbZone>().enabled && Zone() == null);
        }

        [Fact]
        public void EnclosureFollowsHowMuchOfTheSpaceIsBuiltIn()
        {
            Ground();
            Hut(Vector3.zero, 6f, 3f, false);
            // A bare stone roof slab 6.4 by 6.4 m at 3.1 m height with no walls, which should
            // count as partly enclosed.
            Piece(new GameObject("shelter"), new Vector3(100f, 3.1f, 0f), new Vector3(6.4f, 0.2f, 6.4f), WearNTear.MaterialType.Stone);
            Player(Vector3.zero);
            var closed = Settle(Ear);
            float enclosed = Room.Enclosure;
            var roof = Settle(new Vector3(100f, 1.6f, 0f));
            float roofed = Room.Enclosure;
            var open = Settle(new Vector3(0f, 1.6f, -100f));
            // Closed above 0.95, roofed between 0.3 and 0.8, open below 0.1, and the room levels
            // must fall in that same order.
            Assert.True(enclosed > 0.95f && roofed > 0.3f && roofed < 0.8f && Room.Enclosure < 0.1f, enclosed + " " + roofed + " " + Room.Enclosure);
            Assert.True(closed.Room > roof.Room && roof.Room > open.Room, closed + " " + roof + " " + open);
        }

        [Fact]
        public void SoftFurnishingShortensTheDecay()
        {
            Ground();
            Hut(Vector3.zero, 6f, 3f, false);
            GameObject furnished = Hut(new Vector3(100f, 0f, 0f), 6f, 3f, false);
            // A 2 by 0.6 by 2 m wood piece marked with the Bed comfort group is the only
            // difference between the two huts.
            Piece(furnished, new Vector3(0f, 0.3f, 1.5f), new Vector3(2f, 0.6f, 2f), WearNTear.MaterialType.Wood).GetComponent<Piece>().m_comfortGroup = global::Piece.ComfortGroup.Bed;
            Player(Vector3.zero);
            var bare = Settle(Ear);
            var bed = Settle(new Vector3(100f, 1.6f, 0f));
            // The bed has to cut the decay below 80 % of the bare hut's and lower the room level.
            Assert.True(bed.Decay < bare.Decay * 0.8f && bed.Room < bare.Room, bed + " vs " + bare);
        }
    }
}
