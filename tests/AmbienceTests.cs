// Issue 9: the outside heard from inside (the game's ambient and wind loops, its random one-shots,
// rain), the ocean, the portal hum carried through a teleport, the main menu, proximity voice chat
// and the master switch, each run from the plug-in's start through the game's own objects.
using System.Linq;
using HarmonyLib;
using ProximityVoiceChat.Voice.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Example.Scene;

namespace ElmeLix.Tests
{
    public class AmbienceTests : Case
    {
        // The game's own private state, set as the game itself would (its prefabs and weather).
        static readonly AccessTools.FieldRef<AudioMan, AudioSource> AmbientLoop = AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_ambientLoopSource"),
            WindLoop = AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_windLoopSource"), OceanLoop = AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_oceanAmbientSource");
        static readonly AccessTools.FieldRef<EnvMan, EnvSetup> Env = AccessTools.FieldRefAccess<EnvMan, EnvSetup>("m_currentEnv");
        static readonly AccessTools.FieldRef<EnvMan, Vector4> WindOf = AccessTools.FieldRefAccess<EnvMan, Vector4>("m_wind");
        static readonly AccessTools.FieldRef<EffectFade, AudioSource> FadeSource = AccessTools.FieldRefAccess<EffectFade, AudioSource>("m_audioSource");
        static readonly AccessTools.FieldRef<EffectFade, bool> FadeActive = AccessTools.FieldRefAccess<EffectFade, bool>("m_active");

        static AcousticFilter F(Component c) => c.GetComponent<AcousticFilter>();

        // Frames of the game, each rendering the sources' share of audio through their filters.
        static void Listen(int frames, params AudioSource[] sources)
        {
            for (int i = 0; i < frames; i++)
            {
                Host.Frame();
                foreach (AudioSource s in sources) Host.Render(s, 800);
            }
        }
        static AudioSource Ambient => AmbientLoop(AudioMan.instance);
        static AudioSource Wind => WindLoop(AudioMan.instance);

        // The game's weather: its environment (with an ambient loop) and wind blowing towards +x
        // (so from the west) at 0.8, with the AudioMan's wind loop playing a wind clip.
        static EnvMan Weather(EnvSetup env)
        {
            EnvMan man = new GameObject("_EnvMan").AddComponent<EnvMan>();
            Env(man) = env;
            WindOf(man) = new Vector4(1f, 0f, 0f, 0.8f);
            Wind.clip = Noise("Wind_Loop", true);
            Wind.Play();
            return man;
        }

        static EnvSetup Dry => new EnvSetup { m_ambientLoop = Noise("forest", true) };

        // The plug-in's copies of the game's loops, by kind ("ambience" or "wind"), still playing.
        static AudioSource[] Copies(string kind) => Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(s => s.name.StartsWith("outside_" + kind) && s.isPlaying).ToArray();

        // A stone hut with a doorway to the south (z = -3.1) and the player inside near it.
        static void InTheHut()
        {
            Ground();
            Hut(Vector3.zero);
            Player(new Vector3(0f, 0f, -2f));
        }

        [Fact]
        public void OutsideIsMuffledInsideCopiedToTheDoorwayAndGivenBackOutside()
        {
            InTheHut();
            AudioMan man = AudioMan.instance;
            // One of the game's random ambient one-shots: unplaced, on the ambient mixer.
            GameObject bird = Host.Asset(new GameObject("bird"));
            man.m_ambientMixer = new UnityEngine.Audio.AudioMixerGroup();
            bird.AddComponent<AudioSource>().outputAudioMixerGroup = man.m_ambientMixer;
            ZSFX z = bird.AddComponent<ZSFX>();
            z.m_playOnAwake = false;
            z.m_audioClips = new[] { Noise("bird") };
            man.m_randomAmbients.Add(bird);
            man.m_randomAmbientInterval = 2.5f;
            Weather(Dry);
            Run(180);

            foreach (AudioSource loop in new[] { Ambient, Wind })
                Assert.True(F(loop).TargetGain < 0.2f && F(loop).TargetCutoff < 1000f, loop.name + " " + F(loop).TargetGain + " " + F(loop).TargetCutoff);
            Assert.True(Rms(Ambient)[0] < 0.02f);
            AcousticFilter oneShot = F(Object.FindObjectsByType<ZSFX>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single(s => s.name == "bird(Clone)"));
            Assert.Equal(F(Ambient).TargetCutoff, oneShot.TargetCutoff, 0);
            // A copy of each loop plays a metre outside the doorway (the opening found there).
            ElmeLix.Portals.Portal door = Assert.Single(ElmeLix.Portals.List);
            foreach (AudioSource copy in Copies("ambience").Concat(Copies("wind")))
                Assert.True(Vector3.Distance(copy.transform.position, door.Point + door.Dir) < 0.05f && copy.transform.position.z < -3.2f
                    && Mathf.Abs(copy.transform.position.x) < 1f && copy.volume > 0.1f, copy.name + " " + copy.transform.position);
            Assert.Single(Copies("ambience"));
            Assert.Single(Copies("wind"));

            // The player steps out, 37 m from the hut, with the game camera (carrying the listener).
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, -40f);
            GameCamera.instance.transform.position = new Vector3(0f, 1.6f, -40f);
            Listen(180, Ambient);
            Assert.True(F(Ambient).TargetGain > 0.99f && F(Ambient).TargetCutoff > 21000f, F(Ambient).TargetGain + " " + F(Ambient).TargetCutoff);
            Assert.True(Rms(Ambient)[0] > 0.25f);
            Assert.Empty(Copies("ambience"));
        }

        // Rain (the wet environment's loop) comes through the roof brighter and louder than the
        // dry bed through the walls, and isn't copied to the doorway; the wind still is.
        [Fact]
        public void RainIsHeardOnTheRoofAndIsNotCopiedToTheOpenings()
        {
            InTheHut();
            EnvMan env = Weather(Dry);
            Run(180);
            float dryGain = F(Ambient).TargetGain, dryCut = F(Ambient).TargetCutoff;
            Env(env) = new EnvSetup { m_ambientLoop = Noise("rain", true), m_isWet = true };
            Run(300);
            Assert.Equal("rain", Ambient.clip.name);
            Assert.True(F(Ambient).TargetGain > 2f * dryGain && F(Ambient).TargetCutoff > 4f * dryCut, F(Ambient).TargetGain + " " + F(Ambient).TargetCutoff);
            Assert.Empty(Copies("ambience"));
            Assert.Single(Copies("wind"));
        }

        // In the open the wind loop leans towards where the wind comes from (the west: the left
        // ear) and gusts by a few dB; without the HRTF it is panned there, and the game's own pan
        // comes back when the plug-in lets go.
        [Fact]
        public void TheWindLeansTowardsItsSideAndGusts()
        {
            Ground();
            Player(Vector3.zero);
            Weather(Dry);
            float low = 9f, high = 0f;
            for (int i = 0; i < 600; i++)
            {
                Host.Frame();
                if (F(Wind) == null) continue;
                low = Mathf.Min(low, F(Wind).SourceLevel);
                high = Mathf.Max(high, F(Wind).SourceLevel);
            }
            Assert.True(high - low > 0.05f && low > 0.6f && high < 1.6f, low + " .. " + high);
            Assert.True(F(Wind).Hrtf && F(Wind).Width < 0.7f);
            float[] ears = Rms(Wind);
            Assert.True(ears[0] > 1.5f * ears[1], ears[0] + " " + ears[1]);

            Plugin.Hrtf.Value = false;
            Wind.panStereo = 0.1f;
            Run(60);
            Assert.True(Wind.panStereo < -0.3f, "pan " + Wind.panStereo);
            Plugin.Enabled.Value = false;
            Run(2);
            Assert.Equal(0.1f, Wind.panStereo);
        }

        // An ambient loop that is itself a wind texture takes the wind's direction; when the game
        // moves on to another clip, what was set on it is taken back.
        [Fact]
        public void AnAmbientWindTextureTakesTheWindAndGivesItBackForAnotherClip()
        {
            Ground();
            Player(Vector3.zero);
            EnvMan env = Weather(new EnvSetup { m_ambientLoop = Noise("Wind_Mountain", true) });
            Run(240);
            Assert.True(F(Ambient).Hrtf && F(Ambient).Width < 0.8f);
            Env(env) = Dry;
            Run(240);
            Assert.Equal("forest", Ambient.clip.name);
            Assert.False(F(Ambient).Hrtf);
            Assert.Equal(1f, F(Ambient).SourceLevel);
        }

        // ---------------------------------------------------------------- the ocean

        // A shore along x = 0: land to the west (2 m above the sea), deep sea to the east (20 m
        // down), as terrain colliders and as the game's heightmaps. Returns the two tiles.
        static GameObject[] Shore(out GameObject land, out GameObject seabed)
        {
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>().m_waterLevel = 0f;
            land = Box("land", new Vector3(-90f, 1f, 0f), new Vector3(180f, 2f, 400f), Terrain);
            seabed = Box("seabed", new Vector3(90f, -20.5f, 0f), new Vector3(180f, 1f, 400f), Terrain);
            var tiles = new[] { Tile(new Vector3(-64f, 2f, 0f), 128), Tile(new Vector3(96f, -20f, 0f), 192) };
            Player(new Vector3(-5f, 2f, 0f));
            AudioSource ocean = OceanLoop(AudioMan.instance);
            ocean.clip = Noise("ocean", true);
            ocean.Play();
            return tiles;
        }

        static GameObject Tile(Vector3 at, int width)
        {
            var go = new GameObject("tile");
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<Heightmap>().m_width = width;
            go.AddComponent<TerrainComp>();
            go.SetActive(true);
            return go;
        }

        // A terrain edit on the tile, as the game announces one.
        static void Edit(GameObject tile) => tile.GetComponent<TerrainComp>().ApplyOperation(new GameObject("edit").AddComponent<TerrainOp>());

        [Fact]
        public void TheOceanIsHeardFromTheSeaAndDulledWhenSheltered()
        {
            Shore(out _, out _);
            AudioSource ocean = OceanLoop(AudioMan.instance);
            Run(240);
            Vector3 at = ocean.transform.position;
            Assert.True(at.x > 30f && Mathf.Abs(at.z) < 2f && Mathf.Abs(at.y - 1f) < 0.01f, at.ToString());
            Assert.Equal(AcousticFilter.Kinds.Ocean, F(ocean).Kind);
            Assert.True(F(ocean).TargetGain > 0.95f);

            Hut(new Vector3(-5f, 2f, 0f), door: false);
            Run(240);
            Assert.True(F(ocean).TargetGain < 0.25f && F(ocean).TargetCutoff < 1000f, F(ocean).TargetGain + " " + F(ocean).TargetCutoff);
        }

        // Standing still, the shore isn't cast again; a terrain edit (a changed world) makes the
        // plug-in look again and the ocean goes to where the sea is now.
        [Fact]
        public void AChangedWorldMakesTheOceanLookAgain()
        {
            GameObject[] tiles = Shore(out GameObject land, out GameObject seabed);
            AudioSource ocean = OceanLoop(AudioMan.instance);
            Run(240);
            // The sea now lies to the west and the land to the east.
            land.transform.position = new Vector3(90f, 1f, 0f);
            seabed.transform.position = new Vector3(-100f, -20.5f, 0f);
            tiles[0].transform.position = new Vector3(64f, 2f, 0f);
            tiles[1].transform.position = new Vector3(-96f, -20f, 0f);
            Run(240);
            Assert.True(ocean.transform.position.x > 30f);
            Edit(tiles[0]);
            Run(240);
            Assert.True(ocean.transform.position.x < -30f, ocean.transform.position.ToString());
        }

        // With no sea in reach the ocean's filter goes back to plain.
        [Fact]
        public void NoSeaInReachPutsTheOceanBackToPlain()
        {
            GameObject[] tiles = Shore(out _, out GameObject seabed);
            AudioSource ocean = OceanLoop(AudioMan.instance);
            Hut(new Vector3(-5f, 2f, 0f), door: false);
            Run(240);
            Assert.True(F(ocean).TargetGain < 0.25f);
            seabed.transform.position += Vector3.up * 30f;
            tiles[1].transform.position += Vector3.up * 30f;
            Edit(tiles[0]);
            Run(240);
            Assert.Equal(1f, F(ocean).TargetGain);
            Assert.False(F(ocean).Routed);
        }

        // ---------------------------------------------------------------- the portal hum

        // Two of the game's portals (one prefab: hum on its found-target effect), the second at
        // `exit` facing east, or only its ZDO when the exit isn't loaded; connected through their
        // ZDOs. The player stands in front of the first.
        static TeleportWorld[] Portals(bool exitLoaded = true)
        {
            Ground();
            new ZDOMan(1);
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            var prefab = new GameObject("portal_wood");
            GameObject fx = new GameObject("target_found"), sfx = new GameObject("sfx");
            fx.transform.SetParent(prefab.transform, false);
            sfx.transform.SetParent(fx.transform, false);
            sfx.transform.localPosition = Vector3.up * 1.5f;
            AudioSource hum = sfx.AddComponent<AudioSource>();
            (hum.clip, hum.loop, hum.volume, hum.spatialBlend) = (Noise("portal_hum", true), true, 0.8f, 1f);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<TeleportWorld>().m_target_found = fx.AddComponent<EffectFade>();
            Host.Asset(prefab);
            var a = Object.Instantiate(prefab, new Vector3(0f, 0f, 5f), Quaternion.identity).GetComponent<TeleportWorld>();
            Quaternion east = Quaternion.Euler(0f, 90f, 0f);
            var b = exitLoaded ? Object.Instantiate(prefab, new Vector3(100f, 0f, 50f), east).GetComponent<TeleportWorld>() : null;
            ZDO az = a.GetComponent<ZNetView>().GetZDO(), bz = b != null ? b.GetComponent<ZNetView>().GetZDO() : ZDOMan.instance.CreateNewZDO(new Vector3(100f, 0f, 50f), 0);
            bz.SetRotation(east);
            az.SetConnection(ZDOExtraData.ConnectionType.Portal, bz.m_uid);
            bz.SetConnection(ZDOExtraData.ConnectionType.Portal, az.m_uid);
            Player(new Vector3(0f, 0f, 3f));
            Run(90);
            return new[] { a, b };
        }

        // Frames in which the game camera follows the player, as the game's does.
        static void Follow(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Host.Frame();
                Transform cam = GameCamera.instance.transform;
                cam.position = Player.m_localPlayer.GetEyePoint();
                cam.rotation = Player.m_localPlayer.transform.rotation;
            }
        }

        [Fact]
        public void ThePortalHumGlidesThroughTheTeleportAndIsHandedToTheExitPortal()
        {
            TeleportWorld[] p = Portals();
            AudioSource hum = FadeSource(p[0].m_target_found), exitHum = FadeSource(p[1].m_target_found);
            p[0].Teleport(Player.m_localPlayer);
            Follow(1);
            Assert.Equal(GameCamera.instance.transform, hum.transform.parent);
            Follow(60);
            Assert.True(Vector3.Distance(hum.transform.position, new Vector3(0f, 1.5f, 5f)) > 1f, "glides " + hum.transform.position);
            Follow(120);
            // The exit portal's effect plays the carried hum, where its own sat; its own hum went
            // to the first portal, silent, rising again there.
            Assert.Same(hum, FadeSource(p[1].m_target_found));
            Assert.Equal(new Vector3(100f, 1.5f, 50f), hum.transform.position);
            Assert.Equal(0.8f, hum.volume, 2);
            Assert.Same(exitHum, FadeSource(p[0].m_target_found));
            Assert.Equal(new Vector3(0f, 1.5f, 5f), exitHum.transform.position);
            Follow(90);
            Assert.Equal(0.8f, exitHum.volume, 2);
        }

        // A player who dies on the way lets the hum fade out; it goes back to its own portal.
        [Fact]
        public void ThePortalHumGoesBackToItsPortalWhenThePlayerDies()
        {
            TeleportWorld[] p = Portals();
            AudioSource hum = FadeSource(p[0].m_target_found);
            p[0].Teleport(Player.m_localPlayer);
            Follow(30);
            Player.m_localPlayer.m_health = 0f;
            Follow(30);
            Assert.True(hum.volume < 0.8f && hum.transform.parent == null, "fading " + hum.volume);
            Follow(40);
            Assert.Same(hum, FadeSource(p[0].m_target_found));
            Assert.Equal(new Vector3(0f, 1.5f, 5f), hum.transform.position);
            Follow(60);
            Assert.Equal(0.8f, hum.volume, 2);
            Assert.Same(FadeSource(p[1].m_target_found).transform.root, p[1].transform);
        }

        // An exit portal that never loads: the hum waits there, gives up after 40 s, fades out
        // and goes back.
        [Fact]
        public void ThePortalHumGivesUpOnAnExitThatNeverShowsUp()
        {
            TeleportWorld[] p = Portals(exitLoaded: false);
            AudioSource hum = FadeSource(p[0].m_target_found);
            p[0].Teleport(Player.m_localPlayer);
            Follow(600);
            Assert.Equal(new Vector3(100f, 1.5f, 50f), hum.transform.position);
            Assert.Null(FadeSource(p[0].m_target_found));
            Follow(1900);
            Assert.Same(hum, FadeSource(p[0].m_target_found));
            Assert.Equal(new Vector3(0f, 1.5f, 5f), hum.transform.position);
        }

        // For five seconds after the hand-over the exit portal's effect can't be switched off; it
        // can be switched on, and off again afterwards.
        [Fact]
        public void TheExitEffectHoldsTheHandedHumForFiveSeconds()
        {
            TeleportWorld[] p = Portals();
            p[0].Teleport(Player.m_localPlayer);
            Follow(180);
            EffectFade exit = p[1].m_target_found;
            exit.SetActive(false);
            Assert.True(FadeActive(exit));
            Follow(300);
            exit.SetActive(false);
            Assert.False(FadeActive(exit));
        }

        // ---------------------------------------------------------------- the main menu

        // The menu scene with its camera (and listener), a placed sound to the left, a flat one,
        // a placed one that already has a role, and a placed one in the scene kept across loads.
        static AudioSource[] MenuScene()
        {
            AudioSource Src(string name, Vector3 at, float blend)
            {
                var go = new GameObject(name);
                go.transform.position = at;
                AudioSource s = go.AddComponent<AudioSource>();
                (s.clip, s.loop, s.spatialBlend) = (Noise(name, true), true, blend);
                s.Play();
                return s;
            }
            new GameObject("_AudioMan").AddComponent<AudioMan>();
            AudioSource kept = Src("kept", new Vector3(0f, 1f, 3f), 1f);
            Object.DontDestroyOnLoad(kept.gameObject);
            SceneManager.SetActiveScene(SceneManager.CreateScene("start"));
            new GameObject("Main Camera").AddComponent<AudioListener>().transform.position = Vector3.up * 1.6f;
            AudioSource role = Src("role", new Vector3(4f, 1f, 3f), 1f);
            role.gameObject.AddComponent<AcousticFilter>().Kind = AcousticFilter.Kinds.Ambient;
            var sounds = new[] { Src("Amb_MainMenu", new Vector3(-4f, 1f, 3f), 1f), Src("music", Vector3.zero, 0f), role, kept };
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            Run(30);
            return sounds;
        }

        [Fact]
        public void TheMainMenusPlacedSoundsGetTheFilterOnTheHrtf()
        {
            AudioSource[] s = MenuScene();
            Assert.Equal(AcousticFilter.Kinds.Menu, F(s[0]).Kind);
            Assert.True(F(s[0]).Hrtf);
            float[] ears = Rms(s[0]);
            Assert.True(ears[0] > 3f * ears[1], ears[0] + " " + ears[1]);
            Assert.Null(F(s[1]));
            Assert.Equal(AcousticFilter.Kinds.Ambient, F(s[2]).Kind);
            Assert.False(F(s[2]).Hrtf);
            Assert.Null(F(s[3]));
        }

        [Fact]
        public void WithoutTheHrtfTheMenusSoundsGetThePlainFilter()
        {
            Plugin.Hrtf.Value = false;
            AudioSource[] s = MenuScene();
            Assert.Equal(AcousticFilter.Kinds.Menu, F(s[0]).Kind);
            Assert.False(F(s[0]).Hrtf);
            float[] ears = Rms(s[0]);
            Assert.Equal(ears[0], ears[1], 3);
        }

        // ---------------------------------------------------------------- voice chat

        // A peer's voice stream of the voice chat plug-in, talking at `at`; the chat asks for its
        // own distance muffle (600 Hz at 0.3).
        static AudioSource Voice(Vector3 at)
        {
            var go = new GameObject("voice");
            go.transform.position = at;
            PeerVoiceStream stream = go.AddComponent<PeerVoiceStream>();
            AudioSource src = go.GetComponent<AudioSource>();
            src.clip = Noise("voice", true);
            src.Play();
            stream.SetMuffle(600f, 0.3f, true);
            return src;
        }

        [Fact]
        public void AVoiceIsPlacedMuffledByWallsAndDulledByDistance()
        {
            Ground();
            Hut(Vector3.zero, door: false);
            Player(Vector3.zero);
            AudioSource near = Voice(new Vector3(2f, 1.6f, 1f)), wall = Voice(new Vector3(2f, 1.6f, 8f)), far = Voice(new Vector3(60f, 1.6f, 0f));
            Listen(150, near, wall, far);
            Assert.True(F(near).Voice && F(near).Placed && F(near).Hrtf);
            Assert.Equal(AcousticFilter.Kinds.Voice, F(near).Kind);
            // To the right, and louder than the chat's own muffle (0.3) would let it be.
            float[] ears = Rms(near);
            Assert.True(ears[1] > 3f * ears[0] && ears[1] > 0.4f, ears[0] + " " + ears[1]);
            Assert.True(F(wall).TargetGain < 0.5f && F(wall).TargetCutoff < 3000f, F(wall).TargetGain + " " + F(wall).TargetCutoff);
            Assert.True(F(far).AirCutoff < 10000f && F(near).AirCutoff > 20000f, F(far).AirCutoff.ToString());
        }

        // "Voice chat" off: the voice is left unplaced and the chat's own muffle is heard.
        [Fact]
        public void WithVoiceChatOffTheChatsOwnMuffleIsKept()
        {
            Plugin.VoiceChatOn.Value = false;
            Ground();
            Player(Vector3.zero);
            AudioSource v = Voice(new Vector3(2f, 1.6f, 1f));
            Run(30);
            Assert.False(F(v).Placed || F(v).Hrtf);
            float[] ears = Rms(v);
            Assert.True(ears[0] < 0.1f && ears[0] == ears[1], ears[0] + " " + ears[1]);
        }

        // ---------------------------------------------------------------- the master switch

        [Fact]
        public void TheMasterSwitchHandsEverythingBackAndTakesItAgainAndUnloadingUnpatches()
        {
            InTheHut();
            Weather(Dry);
            AudioReverbZone vanilla = new GameObject("vanilla").AddComponent<AudioReverbZone>();
            ZSFX fire = Sound("fire", new Vector3(1.5f, 1f, 1.5f), null, true);
            var go = new GameObject("footstep");
            go.transform.SetParent(Player.m_localPlayer.transform, false);
            AudioSource step = go.AddComponent<AudioSource>();
            ZSFX steps = go.AddComponent<ZSFX>();
            steps.m_playOnAwake = false;
            steps.m_audioClips = new[] { Noise("step") };
            AudioReverbZone ours = null;
            void Check(bool on)
            {
                Run(180, fire);
                steps.Play();
                Run(2, fire);
                ours ??= Object.FindObjectsByType<AudioReverbZone>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault(z => z.name == "ElmeLixZone");
                Assert.Equal(on, ours != null && ours.enabled);
                Assert.Equal(!on, vanilla.enabled);
                Assert.Equal(on ? 1f : 0f, step.spatialBlend);
                foreach (AudioSource s in new[] { fire.GetComponent<AudioSource>(), step, Ambient, Wind }) Assert.Equal(on, F(s).enabled);
                Assert.Equal(on, F(Ambient).TargetGain < 0.2f);
                Assert.Equal(on, Copies("ambience").Length == 1);
            }
            Check(true);
            Plugin.Enabled.Value = false;
            Check(false);
            Plugin.Enabled.Value = true;
            Check(true);
            Object.Destroy(Plugin.gameObject);
            Plugin = null;
            Check(false);
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo), i => i.Owners.Contains(ElmeLix.Plugin.Guid));
        }
    }
}
