// The host's part: what BepInEx and the game would make. Builds a small scene from the stand-ins
// (ground, a stone hut with a doorway, the player with the camera and its listener, the game's
// AudioMan) and world sounds played through the game's ZSFX. The tests build their cases with it too.
using System;
using System.IO;
using System.Reflection;
using ElmeLix;
using UnityEngine;

namespace Example
{
    public static class Scene
    {
        public static readonly int Terrain = LayerMask.NameToLayer("terrain"), Pieces = LayerMask.NameToLayer("piece");

        // BepInEx's part: every plug-in assembly in its folder is loaded, then a manager object gets
        // the plug-in added, so its Awake runs.
        public static Plugin Load()
        {
            foreach (string dll in new[] { "ProximityVoiceChat.dll", "WiresStackify.dll" })
                if (File.Exists(Path.Combine(AppContext.BaseDirectory, dll))) Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, dll));
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public static GameObject Box(string name, Vector3 at, Vector3 size, int layer, Transform parent = null)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        public static GameObject Ground() => Box("ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f), Terrain);

        // A closed hut of building pieces centred on `at`, inner size w x h x w, 0.2 m walls, with a
        // doorway (1.2 x 2.2 m) in its south wall when `door` is set.
        public static GameObject Hut(Vector3 at, float w = 6f, float h = 3f, bool door = true, WearNTear.MaterialType material = WearNTear.MaterialType.Stone)
        {
            var hut = new GameObject("hut");
            hut.transform.position = at;
            float t = 0.2f, o = w / 2f + t / 2f, side = (w - 1.2f) / 4f + 0.3f;
            Piece(hut, new Vector3(0f, h / 2f, o), new Vector3(w + 2f * t, h, t), material);
            Piece(hut, new Vector3(o, h / 2f, 0f), new Vector3(t, h, w), material);
            Piece(hut, new Vector3(-o, h / 2f, 0f), new Vector3(t, h, w), material);
            Piece(hut, new Vector3(0f, h + t / 2f, 0f), new Vector3(w + 2f * t, t, w + 2f * t), material);
            if (!door) { Piece(hut, new Vector3(0f, h / 2f, -o), new Vector3(w + 2f * t, h, t), material); return hut; }
            float part = (w + 2f * t - 1.2f) / 2f;
            Piece(hut, new Vector3(-(0.6f + part / 2f), h / 2f, -o), new Vector3(part, h, t), material);
            Piece(hut, new Vector3(0.6f + part / 2f, h / 2f, -o), new Vector3(part, h, t), material);
            Piece(hut, new Vector3(0f, (h + 2.2f) / 2f, -o), new Vector3(1.2f, h - 2.2f, t), material);
            return hut;
        }

        public static GameObject Piece(GameObject hut, Vector3 at, Vector3 size, WearNTear.MaterialType material)
        {
            GameObject go = Box("wall", at, size, Pieces, hut.transform);
            go.AddComponent<Piece>();
            go.AddComponent<WearNTear>().m_materialType = material;
            return go;
        }

        // The game's AudioMan, and the local player with the game camera at its eyes (1.6 m), whose
        // child holds the AudioListener.
        public static Player Player(Vector3 at)
        {
            new GameObject("_AudioMan").AddComponent<AudioMan>();
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            go.transform.position = at;
            var eye = new GameObject("eye").transform;
            eye.SetParent(go.transform, false);
            eye.localPosition = new Vector3(0f, 1.6f, 0f);
            Player player = go.AddComponent<Player>();
            player.m_eye = eye;
            global::Player.m_localPlayer = player;
            var cam = new GameObject("Main Camera");
            cam.transform.position = eye.position;
            new GameObject("Listener").transform.SetParent(cam.transform, false);
            cam.transform.GetChild(0).gameObject.AddComponent<AudioListener>();
            cam.AddComponent<GameCamera>();
            return player;
        }

        // A second of noise, the same every time (a fixed seed).
        public static AudioClip Noise(string name = "noise", bool loop = false)
        {
            var r = new System.Random(1);
            var data = new float[48000];
            for (int i = 0; i < data.Length; i++) data[i] = (float)(r.NextDouble() * 2.0 - 1.0) * 0.5f;
            AudioClip clip = AudioClip.Create(name, data.Length, 1, 48000, false);
            clip.SetData(data, 0);
            return clip;
        }

        // A world sound as the game makes one: an AudioSource with the game's ZSFX beside it, played
        // through ZSFX.Play.
        public static ZSFX Sound(string name, Vector3 at, AudioClip clip = null, bool loop = false, bool play = true)
        {
            var go = new GameObject(name);
            go.SetActive(false); // as a prefab's instance: the game's fields are set before ZSFX wakes
            go.transform.position = at;
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.loop = loop;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 30f;
            ZSFX z = go.AddComponent<ZSFX>();
            z.m_playOnAwake = false;
            z.m_audioClips = new[] { clip ?? Noise(name, loop) };
            go.SetActive(true);
            if (play) z.Play();
            return z;
        }

        // Frames of the game; each renders every given sound's share of audio (48000 / 60 per frame)
        // through its filters, as the engine's mixer does.
        public static void Run(int frames, params ZSFX[] sounds)
        {
            for (int i = 0; i < frames; i++)
            {
                Host.Frame();
                foreach (ZSFX z in sounds)
                    if (z != null) Host.Render(z.GetComponent<AudioSource>(), 800);
            }
        }

        // Root mean square of each channel of a render of `frames` frames.
        public static float[] Rms(AudioSource src, int frames = 4800)
        {
            float[] data = Host.Render(src, frames);
            float[] sum = new float[2];
            for (int i = 0; i < data.Length; i++) sum[i % 2] += data[i] * data[i];
            return new[] { Mathf.Sqrt(sum[0] / frames), Mathf.Sqrt(sum[1] / frames) };
        }
    }
}
