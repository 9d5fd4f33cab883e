// Muffling behind walls (issue 6), run from the plug-in's start: a world sound played through the game's ZSFX is
// held until its wall-path rays return, then resumed with the gain and low-pass cutoff its AcousticFilter applies
// in OnAudioFilterRead; playing sounds are measured again when they or the listener move and when the world changes.
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Example.Scene;

namespace ElmeLix.Tests
{
    /// <summary>
    /// Each test builds its scene with Ground, Player, walls and Sound, advances it with Run, then
    /// reads the AcousticFilter targets and the rendered level. Each test starts from its own
    /// scene.
    /// </summary>
    public class MufflingTests : Case
    {
        /// <summary>
        /// The layer that Box gives to the rock and mine-area colliders in Job2, so they count as
        /// solid world geometry like the walls.
        /// </summary>
        static readonly int Solid = LayerMask.NameToLayer("static_solid");

        /// <summary>
        /// TargetGain and TargetCutoff are what the filter is heading for; DspGain and DspCutoff,
        /// read in the held-sound test, are what it last applied while rendering.
        /// </summary>
        static AcousticFilter F(ZSFX z) => z.GetComponent<AcousticFilter>();
        static float Gain(ZSFX z) => F(z).TargetGain;
        static float Cut(ZSFX z) => F(z).TargetCutoff;
        // The rendered level, both channels together.
        static float Level(ZSFX z) { float[] r = Rms(z.GetComponent<AudioSource>()); return r[0] + r[1]; }
        /// <summary>
        /// Without a root, each call makes a new "walls" parent. The stone Piece is what the
        /// world-change test relies on to trigger a new measurement when the wall is built or
        /// destroyed.
        /// </summary>
        static GameObject Wall(Vector3 at, Vector3 size, GameObject root = null) =>
            Piece(root ?? new GameObject("walls"), at, size, WearNTear.MaterialType.Stone);
        /// <summary>
        /// The values the tests treat as unfiltered: gain 1 to three decimals and a cutoff of 22000
        /// Hz to the nearest whole hertz.
        /// </summary>
        static void Clear(ZSFX z) { Assert.Equal(1f, Gain(z), 3); Assert.Equal(22000f, Cut(z), 0); }
        /// <summary>
        /// Muffled needs both a gain below 0.9 and a cutoff below 5000 Hz. The failure message
        /// shows both so a near miss can be read.
        /// </summary>
        static void Muffled(ZSFX z) => Assert.True(Gain(z) < 0.9f && Cut(z) < 5000f, z.name + ": " + Gain(z) + " / " + Cut(z) + " Hz");

        [Fact]
        public void Job1_MoreWallsMuffleMore_CornersAndDoorwaysLessThanAWall()
        {
            Ground(); Player(Vector3.zero);
            // The wall spans x from -3 to 3 at z = -4. The line to "one" at (2, -7.75) crosses z =
            // -4 at x ≈ 1.03, well inside the wall.
            Wall(new Vector3(0f, 2f, -4f), new Vector3(6f, 4f, 0.2f));                       // south: one wall
            // Both east walls cover z from -2 to 2, so the straight line to "two" at (8, 0) passes
            // through both of them.
            Wall(new Vector3(3f, 2f, 0f), new Vector3(0.2f, 4f, 4f));                        // east: two walls
            Wall(new Vector3(5.5f, 2f, 0f), new Vector3(0.2f, 4f, 4f));
            // The wall covers z from 1 to 4.5 at x = -4. The line to "corner" crosses x = -4 at z
            // = 4, 0.5 m short of the wall's end.
            Wall(new Vector3(-4f, 2f, 2.75f), new Vector3(0.2f, 4f, 3.5f));                  // north-west: ends 0.5 m past the line
            // The two halves cover x from -3 to -0.6 and from 0.6 to 3. The third piece is the
            // lintel from y 2.2 to 4, so the opening is 1.2 m wide and 2.2 m high.
            Wall(new Vector3(-1.8f, 2f, 4f), new Vector3(2.4f, 4f, 0.2f));                   // north: a doorway 1.2 m wide
            Wall(new Vector3(1.8f, 2f, 4f), new Vector3(2.4f, 4f, 0.2f));
            Wall(new Vector3(0f, 3.1f, 4f), new Vector3(1.2f, 1.8f, 0.2f));
            // "open" at (-8, 0) has a clear line along z = 0. The other four are about 8 m away
            // too, so their levels compare against open's.
            ZSFX open = Sound("open", new Vector3(-8f, 1.6f, 0f)), one = Sound("one", new Vector3(2f, 1.6f, -7.75f)),
                two = Sound("two", new Vector3(8f, 1.6f, 0f)), corner = Sound("corner", new Vector3(-5.66f, 1.6f, 5.66f)),
                doorway = Sound("doorway", new Vector3(2f, 1.6f, 7.75f));   // beside the doorway, 0.43 m behind its jamb
            Run(30, open, one, two, corner, doorway);

            Clear(open);
            Assert.True(Gain(two) < Gain(one) && Gain(one) < 0.5f, Gain(two) + " " + Gain(one));
            Assert.True(Cut(two) < Cut(one) && Cut(one) < 5000f, Cut(two) + " " + Cut(one));
            // Level(one) must fall below a fifth of an unblocked sound at about the same distance.
            // Two walls must render quieter than one.
            Assert.True(Level(two) < Level(one) && Level(one) < 0.2f * Level(open));
            // The corner and doorway cases must be muffled less than a full wall: the rays can
            // pass the wall's end or the opening.
            Assert.True(Gain(corner) > Gain(one) && Level(corner) > Level(one));
            Assert.True(Gain(doorway) > Gain(one) && Level(doorway) > Level(one));
        }

        [Fact]
        public void Job2_EachWorldChangeMeasuresThePlayingSoundAgain()
        {
            Ground(); Player(Vector3.zero);
            // The rock sits between the listener and "east" at x = 8. Its Destructible is
            // destroyed later to clear that path.
            GameObject rock = Box("rock", new Vector3(4f, 2f, 0f), new Vector3(1f, 4f, 4f), Solid);
            var destructible = rock.AddComponent<Destructible>();
            var mine = new GameObject("mine"); mine.transform.position = new Vector3(-4f, 0f, 0f);
            // The area box is placed under "mine" at x = -4, so it blocks "west". Setting area 0's
            // health to zero later removes it.
            Box("area", new Vector3(0f, 2f, 0f), new Vector3(1f, 4f, 4f), Solid, mine.transform);
            var areas = mine.AddComponent<MineRock5>();
            // The terrain tile is on the Terrain layer. The mound added under it later blocks "ne"
            // at (5.66, 5.66), halfway along that line.
            var tile = new GameObject("tile") { layer = Terrain }; tile.AddComponent<Heightmap>();
            var terrain = tile.AddComponent<TerrainComp>();
            // A hut turned to face us, its door leaf closed in the doorway.
            GameObject hut = Hut(new Vector3(0f, 0f, -12f)); hut.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            // The door piece sits 3.1 m out from the hut's centre. After the 180° turn that puts
            // it at z = -8.9, facing the listener.
            Transform leaf = DoorLeaf(hut, out Door door);
            ZSFX north = Sound("north", new Vector3(0f, 1.6f, 8f), loop: true), east = Sound("east", new Vector3(8f, 1.6f, 0f), loop: true),
                west = Sound("west", new Vector3(-8f, 1.6f, 0f), loop: true), ne = Sound("ne", new Vector3(5.66f, 1.6f, 5.66f), loop: true),
                inside = Sound("inside", new Vector3(0f, 1.6f, -12f), loop: true);
            // Loops keep playing, so every later check re-reads the same sources. Only a new
            // measurement can change their values.
            ZSFX[] all = { north, east, west, ne, inside };
            Run(30, all);
            // The starting state that each world change below then flips, one sound at a time.
            Clear(north); Muffled(east); Muffled(west); Clear(ne); Muffled(inside);

            // The new wall spans x from -3 to 3 at z = 4, across the clear line to "north".
            GameObject wall = Wall(new Vector3(0f, 2f, 4f), new Vector3(6f, 4f, 0.2f));   // Piece.Awake
            Run(30, all); Muffled(north);
            UnityEngine.Object.Destroy(wall);                                                  // Piece.OnDestroy
            Run(30, all); Clear(north);
            // Each following step changes a different kind of world object. Every one must trigger
            // a new measurement on its own.
            destructible.DestroyNow();
            Run(30, all); Clear(east);
            areas.RPC_SetAreaHealth(0L, 0, 0f);
            Run(30, all); Clear(west);
            // Raised ground: the terrain's collider grows and the edit is applied.
            Box("mound", new Vector3(2.83f, 1.5f, 2.83f), new Vector3(2f, 3f, 2f), Terrain, tile.transform);
            var op = new GameObject("op").AddComponent<TerrainOp>(); op.transform.position = new Vector3(2.83f, 0f, 2.83f);
            op.m_settings.m_raise = true; op.m_settings.m_raiseRadius = 1.5f; op.m_settings.m_raiseDelta = 3f;
            // The mound collider is in place before the edit is applied. The edit is what the
            // filter is expected to react to.
            terrain.ApplyOperation(op);
            Run(30, all); Muffled(ne);
            // Opening the door changes its state but does not move the leaf. The loop swings the
            // leaf in 10° steps to -90°, two runs per step, so "inside" is measured again as the
            // opening widens.
            door.SetState(1);
            for (int i = 1; i <= 9; i++) { leaf.localRotation = Quaternion.Euler(0f, -10f * i, 0f); Run(2, all); }
            Run(30, all); Clear(inside);
        }

        // A door piece in the hut's doorway; its leaf is the child named "door", hinged at the doorway's side.
        static Transform DoorLeaf(GameObject hut, out Door door)
        {
            // Parented without keeping world position, so the local offset is taken in the hut's
            // turned frame.
            var go = new GameObject("Door"); go.transform.SetParent(hut.transform, false); go.transform.localPosition = new Vector3(0f, 0f, -3.1f);
            go.AddComponent<Piece>(); go.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
            door = go.AddComponent<Door>();
            // The leaf's pivot is 0.6 m to one side of the door. Its box is centred 0.6 m back, so
            // the 1.2 m leaf fills the doorway and swings about its edge.
            var leaf = new GameObject("door").transform; leaf.SetParent(go.transform, false); leaf.localPosition = new Vector3(-0.6f, 0f, 0f);
            Box("leaf", new Vector3(0.6f, 1.1f, 0f), new Vector3(1.2f, 2.2f, 0.1f), Pieces, leaf);
            return leaf;
        }

        /// <summary>
        /// A single looping sound behind one wall is kept playing. A fresh one-shot is heard under
        /// each setting.
        /// </summary>
        [Fact]
        public void Job3_StrengthZeroNone_OneAndAHalfMoreThanOne_MufflingOffNone()
        {
            Ground(); Player(Vector3.zero);
            Wall(new Vector3(0f, 2f, 4f), new Vector3(6f, 4f, 0.2f));
            ZSFX loop = Sound("loop", new Vector3(0f, 1.6f, 8f), loop: true);
            Run(30, loop);
            // Heard applies a setting, plays a new shot 0.2 m beside the loop, and records the
            // shot's gain and cutoff, the loop's gain and the shot's level. It destroys the shot
            // so the next call measures a new sound.
            float[] Heard(Action set)
            {
                set();
                ZSFX shot = Sound("shot", new Vector3(0.2f, 1.6f, 8f));
                Run(40, loop, shot);
                float[] g = { Gain(shot), Cut(shot), Gain(loop), Level(shot) };
                UnityEngine.Object.Destroy(shot.gameObject);
                return g;
            }
            // Settings are not reset between calls: "more" leaves the strength at 1.5, which "off"
            // sets back to 1 before switching occlusion off.
            float[] one = Heard(() => { }), none = Heard(() => Plugin.OcclusionStrength.Value = 0f),
                more = Heard(() => Plugin.OcclusionStrength.Value = 1.5f);
            float[] off = Heard(() => { Plugin.OcclusionStrength.Value = 1f; Plugin.Occlusion.Value = false; });
            Assert.True(one[0] < 0.5f && one[1] < 5000f);
            foreach (float[] clear in new[] { none, off })
            { Assert.Equal(1f, clear[0], 3); Assert.Equal(22000f, clear[1], 0); Assert.Equal(1f, clear[2], 3); Assert.True(clear[3] > 5f * one[3]); }
            // At 1.5 every value, including the loop's, must be lower than at 1: the playing loop
            // is re-measured when the strength changes.
            Assert.True(more[0] < one[0] && more[1] < one[1] && more[2] < one[2] && more[3] < one[3]);
            // On again: the playing loop is muffled again as before.
            Plugin.Occlusion.Value = true; Run(40, loop);
            Muffled(loop);
        }

        [Fact]
        public void TheMasterSwitchBackOnMufflesAPlayingLoopAgainWhileTheListenerStandsStill()
        {
            Ground(); Player(Vector3.zero);
            Wall(new Vector3(0f, 2f, 4f), new Vector3(6f, 4f, 0.2f));
            ZSFX loop = Sound("loop", new Vector3(0f, 1.6f, 8f), loop: true);
            // The listener never moves in this test, so only the switch itself can cause the loop
            // to be measured again.
            Run(30, loop); Muffled(loop);
            Plugin.Enabled.Value = false; Run(30, loop); Clear(loop);
            // Given 60 runs, twice the usual 30, before the loop must be muffled again.
            Plugin.Enabled.Value = true; Run(60, loop);
            Muffled(loop);
        }

        [Fact]
        public void Job4_VolumeRaysSampleALargeSourcePastAnEdge_TheSphereRadiusWidensPointSounds()
        {
            Ground(); Player(Vector3.zero);
            // A rock face (mesh collider, so the box model does not take it) ending at x = 0.
            var rock = new GameObject("rock") { layer = Solid }; rock.transform.position = new Vector3(-3f, 2f, 4f);
            rock.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(6f, 4f, 0.6f)) };
            // The line from the listener to (-1, 8) crosses z = 4 at x = -0.5, so the wall still
            // blocks the point itself.
            Vector3 at = new Vector3(-1f, 1.6f, 8f);   // the point is 0.5 m behind the edge
            // The game's sound prefabs, given their filter when the scene loaded (Prefabs): an instance's first
            // start already knows its shape.
            GameObject small = Host.Asset(Sound("point", at, play: false).gameObject), big = Host.Asset(Sound("large", at, play: false).gameObject);
            // s_done is cleared on both sides of creating the ZNetScene. The prefab pass for this
            // scene is then not skipped, and the flag does not stay set after it.
            AccessTools.StaticFieldRefAccess<bool>(typeof(Prefabs), "s_done") = false;
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            AccessTools.StaticFieldRefAccess<bool>(typeof(Prefabs), "s_done") = false;
            (float gain, float level, int rays) Heard(int rays, float radius, bool large)
            {
                Plugin.VolumetricRays.Value = rays; Plugin.SourceSphereRadius.Value = radius;
                Transform body = large ? new GameObject("machine").transform : null;
                // The box spans x from -3 to 1, so 1 m of the body lies past the rock's edge,
                // where rays can reach it.
                if (large) { body.position = at; body.gameObject.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 1f); }
                ZSFX z = UnityEngine.Object.Instantiate(large ? big : small, at, Quaternion.identity, body).GetComponent<ZSFX>();
                z.Play();
                Run(30, z);
                var r = (Gain(z), Level(z), F(z).LastVolumeSamples);
                // Destroying the root also removes the body collider, and the extra Run lets that
                // happen before the next instance is measured.
                UnityEngine.Object.Destroy(z.transform.root.gameObject); Run(1);
                return r;
            }
            var point = Heard(16, 0f, false); var large = Heard(16, 0f, true);
            var threePoint = Heard(0, 0f, false); var threeLarge = Heard(0, 0f, true);
            var sphere = Heard(16, 2f, false);
            // A point sound with no sphere radius takes no volume samples, even with 16 rays set.
            Assert.True(point.gain < 0.8f && point.rays == 0);
            Assert.True(large.gain > point.gain && large.level > point.level && large.rays == 16, large.gain + " " + point.gain);
            // With zero rays, the large source gets the same gain as the point, and no samples are
            // recorded.
            Assert.Equal(point.gain, threeLarge.gain, 3); Assert.Equal(point.gain, threePoint.gain, 3); Assert.Equal(0, threeLarge.rays);
            // A 2 m sphere gives a point sound 16 samples, some of them past the edge, so it is
            // heard louder.
            Assert.True(sphere.gain > point.gain && sphere.level > point.level && sphere.rays == 16, sphere.gain + " " + point.gain);
        }

        [Fact]
        public void Job5_YourOwnFootstepsAreNeverMuffledByYourWalls()
        {
            // The player stands at z = 2.4 and the camera at z = 5.5, so the hut's wall lies
            // between the footsteps and the listener.
            Ground(); Hut(Vector3.zero);
            // The step sound's prefab, made before there is a listener.
            var prefab = new GameObject("sfx_step");
            var src = prefab.AddComponent<AudioSource>(); src.spatialBlend = 1f; src.rolloffMode = AudioRolloffMode.Linear; src.maxDistance = 30f;
            prefab.AddComponent<ZSFX>().m_audioClips = new[] { Noise("step") };
            // Stopping the source before it becomes an asset makes every step start from a source
            // that is not playing.
            src.Stop(); Host.Asset(prefab);
            Player me = Player(new Vector3(0f, 0f, 2.4f));
            GameCamera.instance.transform.position = new Vector3(0f, 2.2f, 5.5f);   // the camera outside, behind the wall
            // The stranger stands exactly where the player does. The only difference between the
            // two steps is who made them.
            var stranger = new GameObject("stranger"); stranger.transform.position = me.transform.position;
            // Step plays the walker's FootStep effect through the private DoEffect with a null
            // argument. It returns the step instance that is not "before", so the second call
            // finds the stranger's step, not the player's.
            ZSFX Step(GameObject walker, ZSFX before = null)
            {
                var foot = walker.GetComponent<FootStep>() ?? walker.AddComponent<FootStep>();
                foot.m_stepEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } };
                typeof(FootStep).GetMethod("DoEffect", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(foot, new object[] { null });
                return Array.Find(UnityEngine.Object.FindObjectsByType<ZSFX>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                    z => z.name.StartsWith("sfx_step(") && z != before);
            }
            Run(5);
            ZSFX mine = Step(me.gameObject);
            Run(10, mine); Clear(mine);
            ZSFX theirs = Step(stranger, mine);
            Run(10, mine, theirs); Muffled(theirs);
            // A wall built nearby measures the playing steps again: yours stays clear.
            Wall(new Vector3(2f, 0.5f, 0f), new Vector3(0.2f, 1f, 2f));
            Run(10, mine, theirs);
            Clear(mine); Muffled(theirs);
        }

        [Fact]
        public void Job6_PanelOpenness_WithoutTheShaderOrReadback_APieceCountsAsSolid()
        {
            Ground(); Player(Vector3.zero);
            // The window gets a mesh and renderer whose material has no shader. That is the case
            // the test name says must still count as solid.
            GameObject window = Wall(new Vector3(0f, 2f, 4f), new Vector3(6f, 4f, 0.2f));
            window.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(6f, 4f, 0.2f)) };
            window.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material((Shader)null) };
            Wall(new Vector3(0f, 2f, -4f), new Vector3(6f, 4f, 0.2f));   // the same piece without a picture
            ZSFX through = Sound("window", new Vector3(0f, 1.6f, 8f)), plain = Sound("plain", new Vector3(0f, 1.6f, -8f));
            Run(30, through, plain);
            var box = window.GetComponent<BoxCollider>();
            // With no readable picture, the open area is 0, and Solids reports a structural wall
            // with no open fraction.
            Assert.Equal(0f, OpenPanelArea.Of(window.GetComponent<Piece>(), box));
            Solids.Info info = Solids.Of(box);
            Assert.True(info.Wall && info.Structural && !info.AcousticProxy && info.OpenFraction == 0f);
            Muffled(through);
            // The window must muffle exactly as much as the plain wall at the same distance behind
            // the listener.
            Assert.Equal(Gain(plain), Gain(through), 3); Assert.Equal(Cut(plain), Cut(through), 0);
        }

        // --- the rules the jobs rest on ---

        [Fact]
        public void AWallCountsOnceHoweverManyOfItsLayersARayCrosses()
        {
            Ground(); Player(Vector3.zero);
            Wall(new Vector3(0f, 2f, 4f), new Vector3(6f, 4f, 0.2f));
            // The two walls meet at z = -4.1: one covers z from -3.9 to -4.1, the other from -4.1
            // to -4.3.
            Wall(new Vector3(0f, 2f, -4f), new Vector3(6f, 4f, 0.2f));       // two layers touching
            Wall(new Vector3(0f, 2f, -4.2f), new Vector3(6f, 4f, 0.2f));
            ZSFX single = Sound("single", new Vector3(0f, 1.6f, 8f)), layered = Sound("layered", new Vector3(0f, 1.6f, -8f));
            Run(30, single, layered);
            Muffled(single);
            // Two touching layers must give the same gain and cutoff as one: the wall counts only
            // once.
            Assert.Equal(Gain(single), Gain(layered), 3); Assert.Equal(Cut(single), Cut(layered), 0);
        }

        [Fact]
        public void ANewSoundIsHeldUntilItsRaysReturnThenStartsMuffledFromItsFirstSample()
        {
            Ground(); Player(Vector3.zero);
            Wall(new Vector3(0f, 2f, 4f), new Vector3(6f, 4f, 0.2f));
            ZSFX z = Sound("held", new Vector3(0f, 1.6f, 8f));
            AudioSource src = z.GetComponent<AudioSource>();
            // Right after Sound, the source is held: it does not play, and a render of 800 samples
            // comes out silent.
            Assert.False(src.isPlaying);
            Assert.Equal(0f, Rms(src, 800)[0]);
            int frames = 0;
            // Waits at most 10 runs, but the assertion needs play to begin by the third.
            while (!src.isPlaying && frames < 10) { Run(1); frames++; }
            Assert.True(src.isPlaying && frames <= 3, "held for " + frames + " frames");
            Muffled(z);
            Host.Render(src, 800);
            // On the first render after release, the applied gain and cutoff already equal the
            // targets, so the sound never starts loud.
            Assert.Equal(Gain(z), F(z).DspGain, 3);   // no ramp down from full level
            Assert.Equal(Cut(z), F(z).DspCutoff, 0);
        }

        [Fact]
        public void AWallBuiltWhileASoundIsHeldIsInItsStartingMeasure_AndOneDestroyedWhileHeldIsDropped()
        {
            Ground(); Player(Vector3.zero);
            ZSFX z = Sound("late", new Vector3(0f, 1.6f, 8f)), gone = Sound("gone", new Vector3(8f, 1.6f, 0f));
            // One run after creation, both sounds' rays are already out when the wall appears and
            // "gone" is destroyed.
            Run(1);   // the rays are out
            Wall(new Vector3(0f, 2f, 4f), new Vector3(6f, 4f, 0.2f));
            UnityEngine.Object.Destroy(gone.gameObject);
            AudioSource src = z.GetComponent<AudioSource>();
            // "late" must still be released even though "gone" was destroyed while held, and it
            // must include the newer wall.
            for (int i = 0; i < 10 && !src.isPlaying; i++) Run(1);
            Assert.True(src.isPlaying);
            Muffled(z);
        }

        [Fact]
        public void APlayingSoundIsMeasuredAgainWhenItOrTheListenerMoves()
        {
            Ground(); Player(Vector3.zero);
            Wall(new Vector3(0f, 2f, 4f), new Vector3(6f, 4f, 0.2f));
            ZSFX z = Sound("moving", new Vector3(0f, 1.6f, 8f), loop: true);
            Run(30, z); Muffled(z);
            // The line from the origin to (8, 8) crosses z = 4 at x = 4, past the wall's end at 3.
            z.transform.position = new Vector3(8f, 1.6f, 8f);             // out from behind the wall
            Run(30, z); Clear(z);
            // With the listener at (6, 0) and the sound at (-6, 8), the line crosses z = 4 at x =
            // 0, through the wall.
            GameCamera.instance.transform.position = new Vector3(6f, 1.6f, 0f);   // the listener behind it instead
            z.transform.position = new Vector3(-6f, 1.6f, 8f);
            Run(30, z); Muffled(z);
            // From (-6, 0) the line to (-6, 8) runs along x = -6, clear of the wall, with neither
            // end having moved through it.
            GameCamera.instance.transform.position = new Vector3(-6f, 1.6f, 0f);
            Run(30, z); Clear(z);
        }
    }
}
