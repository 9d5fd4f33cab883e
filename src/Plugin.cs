using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace ElmeLix
{
    // World sounds get room reverb, muffling behind walls, realistic distance, travel time, Doppler,
    // air and wind, placement where they're made and per-ear direction cues for headphones. Music
    // and the interface are untouched. Off: the game, as it was.
    [BepInPlugin(Guid, "Wire's Acoustics", Version)]
    [BepInDependency("Azumatt.ProximityVoiceChat", BepInDependency.DependencyFlags.SoftDependency)] // whose chat it places with ours
    [BepInDependency("kajetan.valheim.stackify", BepInDependency.DependencyFlags.SoftDependency)] // whose pickup noise it places
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so UnpatchAll(Guid) removes only the patches made under it.
        /// </summary>
        public const string Guid = "wire.valheim.acoustics";
        public const string Version = "0.8.1";
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> RoomReverb;
        internal static ConfigEntry<bool> Occlusion;
        internal static ConfigEntry<bool> Hrtf;
        internal static ConfigEntry<bool> RealDistance;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<bool> TravelTime;
        internal static ConfigEntry<bool> DopplerOn;
        internal static ConfigEntry<bool> UnderwaterOn;
        internal static ConfigEntry<bool> Air;
        internal static ConfigEntry<bool> Wind;
        internal static ConfigEntry<bool> Placement;
        internal static ConfigEntry<bool> VoiceChatOn;
        internal static ConfigEntry<bool> RandomLoopPhase;
        internal static ConfigEntry<float> ReverbStrength;
        internal static ConfigEntry<float> OcclusionStrength;
        internal static ConfigEntry<float> HrtfStrength;
        internal static ConfigEntry<int> VolumetricRays;
        internal static ConfigEntry<float> SourceSphereRadius;

        public sealed class ConfigurationManagerAttributes
        {
            public bool? IsAdvanced { get; set; }   // hidden from the settings window until shown
            public int? Order { get; set; }         // smaller comes first in the settings window
        }

        // Every setting appears in the in-game settings window in the order declared here when that's
        // installed, otherwise just in this file. Settings marked advanced are shown only once
        // "Show advanced settings" is on there.
        private int m_order = 1000;
        private HarmonyLib.Harmony m_harmony;
        /// <summary>
        /// Real voices are raised to this count. Virtual voices are raised to at least this count.
        /// </summary>
        private const int Voices = 128;

        /// <summary>
        /// Each call takes the next lower Order (1000, 999, …), so the settings window lists
        /// settings in the order they are bound here. Settings that aren't advanced leave
        /// IsAdvanced null rather than false.
        /// </summary>
        private ConfigEntry<T> Setting<T>(string section, string key, T value, string description, AcceptableValueBase range = null, bool advanced = false)
            => Config.Bind(section, key, value,
                new ConfigDescription(description, range, new ConfigurationManagerAttributes { Order = m_order--, IsAdvanced = advanced ? true : (bool?)null }));

        /// <summary>
        /// Order matters: every ConfigEntry is bound before anything reads it, voices are raised
        /// before sources play, and PatchAll comes last because the patches read Plugin.Enabled and
        /// the other entries.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Enabled = Setting("General", "Enabled", true, "Master switch. Off: the game's own reverb and no muffling.");
            RoomReverb = Setting("General", "Room reverb", true, "Reverb from the space you're in: rays measure how enclosed it is, how big and what it's made of (stone rings, wood is warmer, soil and open sky swallow sound). Replaces the game's own reverb everywhere; out in the open it goes dry.");
            RealDistance = Setting("General", "Realistic distance", true, "Sounds get quieter with distance the way real sound does (6 dB each time the distance doubles, from the distance the game plays them at full volume), instead of the game's own curves, which cut many sounds off within a few metres (a hearth is silent 10 m away). The air still dulls them on top.");
            Occlusion = Setting("General", "Muffling", true, "Sounds behind walls, buildings or hills are muffled and quieter, more so through several layers.");
            Hrtf = Setting("General", "HRTF (headphones)", true, "Where a sound is around your head, by how real heads and ears change it from that direction (delay, level and tone at each ear), instead of plain left/right panning. Made for headphones; turn off on speakers. On surround (5.1, 7.1) output the game's own panning is used.");
            TravelTime = Setting("General", "Travel time", true, "Sound takes time to reach you (350 m/s from your character's head): a sound far away starts as late as its distance makes it, up to half a second.");
            DopplerOn = Setting("General", "Doppler", true, "Sounds coming toward you are higher, going away lower. Needs Realistic distance (off: the game's own).");
            UnderwaterOn = Setting("General", "Under water", true, "With your head under water everything is muffled, and sounds under water are muffled when you're above it.");
            Air = Setting("General", "Air", true, "The further a sound travels, the more of its highs the air takes away (by the weather).");
            Wind = Setting("General", "Wind", true, "Wind carries positional world sounds downwind and weakens them upwind over distance. The contribution fades with the listener's measured shelter behind walls, buildings and terrain; fully sheltered sounds use ordinary distance and wall attenuation.");
            Placement = Setting("General", "Sound placement", true, "Sounds come from where they're made: a weapon's hand, a door's hinge, a chest's lid, the part of a station you used, a bird up in the open air, your own unplaced sounds at you. Off: where the game plays them.");
            VoiceChatOn = Setting("General", "Voice chat", true, "Proximity voice chat (if installed) is placed, muffled by walls and dulled by distance like any sound.");
            RandomLoopPhase = Setting("General", "Random loop start", true, "Independent continuous world sounds (fires, sconces, machines) start at random positions within their loops instead of all playing in sync. Music, ambience and UI are unaffected.");
            ReverbStrength = Setting("Tuning", "Reverb strength", 1f, "How loud the room's reverb is (1 = as designed, 0 = none).", new AcceptableValueRange<float>(0f, 2f));
            HrtfStrength = Setting("Tuning", "HRTF strength", 1f, "How strong the direction cues are: the delay between the ears and each ear's tone and level (1 = full, 0 = none).", new AcceptableValueRange<float>(0f, 1f));
            OcclusionStrength = Setting("Tuning", "Muffling strength", 1f, "How much walls muffle and quieten sounds (1 = as designed, 0 = none).", new AcceptableValueRange<float>(0f, 1.5f));
            VolumetricRays = Setting("Tuning", "Source-volume rays", 16,
                "Maximum additional sampled rays per emitting source: 0 (legacy three-ray approximation), 4, 8, 16, or 32. The actual number adapts to projected collider/source size and distance. Increasing this improves partial occlusion near edges but increases physics-job cost.",
                new AcceptableValueList<int>(0, 4, 8, 16, 32), advanced: true);
            SourceSphereRadius = Setting("Tuning", "Unshaped source sphere radius", 0f,
                "Optional area radius in metres for otherwise unshaped world sounds. 0 (default) means an exact event point with no fabricated volume rays. One-shot/loop status is irrelevant; explicit localized events always stay points, and known emitting areas use their true cached collider bounds.",
                new AcceptableValueRange<float>(0f, 3f), advanced: true);
            DebugLog = Setting("Debug", "Debug log", false, "Every three seconds, logs room geometry, DSP cost, and the 24 most potentially audible sources with their geometric coverage and source-volume ray count, path, target and actual gain/filter, localization, reverb, water and path age. These measurements do not capture the final mixed sound.",
                advanced: true);

            OpenPanelArea.Load();
            MoreVoices();

            // The stream is disposed as soon as Ears.Load returns.
            using (Stream ku100 = typeof(Plugin).Assembly.GetManifestResourceStream("ku100.bin"))
                Ears.Load(ku100);
            Ears.Use(AudioSettings.outputSampleRate);
            m_harmony = new Harmony(Guid);
            m_harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("Wire's Acoustics " + Version);
        }

        // Raises the number of real voices so that many quiet sources can't crowd out the audible
        // ones. Set before any audio source is playing.
        private static void MoreVoices()
        {
            var config = AudioSettings.GetConfiguration();
            // An existing count of 128 or more is left alone, so this never lowers a higher
            // setting.
            if (config.numRealVoices >= Voices) return;
            int was = config.numRealVoices;
            config.numRealVoices = Voices;
            if (config.numVirtualVoices < Voices) config.numVirtualVoices = Voices;
            // Reset reports failure with false; either outcome is logged with the previous count.
            Log.LogInfo(AudioSettings.Reset(config) ? "Real voices " + was + " -> " + Voices : "Couldn't raise real voices from " + was);
        }

        /// <summary>
        /// m_harmony is null-checked because Awake may have stopped before creating it.
        /// </summary>
        private void OnDestroy()
        {
            AcousticFilter.ReleaseAll();
            PlayerSounds.RestoreAll();
            Ambience.RestorePlaced();
            Room.Shutdown();
            Batch.Shutdown();
            Starts.Shutdown();
            Ocean.Dispose();
            Directions.Shutdown();
            m_harmony?.UnpatchAll(Guid);
        }
    }

    // The portal's hum carried through a teleport: instead of cutting off at the old portal, it
    // glides along with the camera toward where the exit portal will be, settles at the exit
    // portal and is handed to that portal's own effect. If the exit never shows up (or the
    // player dies, or it takes too long), it fades out and goes back to its own portal, or is
    // destroyed when it has none to go back to.
    internal static class PortalLoop
    {
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        private static class Through
        {
            private static void Postfix(TeleportWorld __instance, Player player)
            {
                // Only the local player's own teleport is carried, and only while it is actually
                // underway.
                if (!Plugin.Enabled.Value || player == null || player != Player.m_localPlayer || !player.IsTeleporting()) return;
                EffectFade fade = __instance.m_target_found;
                AudioSource src = fade != null ? Source(fade) : null;
                // A source that isn't playing or is nearly silent (below 0.01) isn't worth
                // carrying.
                if (src == null || !src.isPlaying || src.volume < 0.01f) return;
                AudioListener listener = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
                ZNetView portal = __instance.GetComponent<ZNetView>();
                if (listener == null || portal == null || portal.GetZDO() == null) return;
                if (Follow.Networked(src.gameObject)) return; // the owner of its ZDO carries its place; no local glide to fight it
                ZDOID exitId = portal.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                ZDO exit = ZDOMan.instance.GetZDO(exitId);
                if (exit == null) return; // no known destination
                // All carry state is static, so only one hum can be carried at a time. Any earlier
                // carry is released before this one is taken.
                Clear();
                // The listener's parent, if it has one, is the frame the hum rides in; otherwise
                // the listener itself is.
                Take(__instance, fade, src, exit, exitId, player, listener.transform.parent != null ? listener.transform.parent : listener.transform);
            }
        }

        /// <summary>
        /// None → Riding → Settling → hand-over → None. Let can move Riding or Settling to Fading,
        /// which ends in Drop → None.
        /// </summary>
        private enum Stage { None, Riding, Settling, Fading }
        private static Stage s_stage;
        private static AudioSource s_src;
        private static EffectFade s_from;      // the old portal's effect the hum was taken from
        private static Transform s_fromParent; // ...where its source sat
        private static Vector3 s_fromLocal;
        private static Quaternion s_fromLocalRot;
        private static Vector3 s_startLocal; // where it is, in the camera's own frame
        private static Vector3 s_endLocal;
        private static Vector3 s_exit;       // the exit portal's source position, in the world
        private static Vector3 s_settleFrom;
        private static ZDOID s_exitId;
        private static float s_t;
        private static float s_started;
        /// <summary>
        /// Glide, Settle and Fade are durations in seconds. GiveUp is measured from the moment the
        /// hum was taken.
        /// </summary>
        private const float Glide = 1.5f, Settle = 0.5f, Fade = 1f, GiveUp = 40f;
        private const float HoldFor = 5f; // long enough that the exit portal's own effect can't switch it off right after the hand-over

        /// <summary>
        /// Each refers to a private field of the game's type by name and is resolved once, when
        /// this class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<EffectFade, AudioSource> Source = AccessTools.FieldRefAccess<EffectFade, AudioSource>("m_audioSource");
        private static readonly AccessTools.FieldRef<EffectFade, float> Intensity = AccessTools.FieldRefAccess<EffectFade, float>("m_intensity");
        private static readonly AccessTools.FieldRef<EffectFade, float> BaseVolume = AccessTools.FieldRefAccess<EffectFade, float>("m_baseVolume");
        private static readonly AccessTools.FieldRef<Player, Vector3> TargetPos = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static readonly AccessTools.FieldRef<Player, Quaternion> TargetRot = AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportTargetRot");
        private static EffectFade s_held;
        private static float s_heldUntil;

        // While held, the exit portal's effect that took over the hum can't be switched off.
        [HarmonyPatch(typeof(EffectFade), "SetActive")]
        private static class Hold
        {
            /// <summary>
            /// Returning false skips SetActive. Only a switch-off of the held effect inside its
            /// hold time is skipped; switch-ons always go through.
            /// </summary>
            private static bool Prefix(EffectFade __instance, bool active)
                => active || __instance != s_held || Time.time >= s_heldUntil;
        }

        private static void Take(TeleportWorld portal, EffectFade fade, AudioSource src, ZDO exit, ZDOID exitId, Player player, Transform cam)
        {
            s_src = src;
            s_from = fade;
            s_fromParent = src.transform.parent;
            s_fromLocal = src.transform.localPosition;
            s_fromLocalRot = src.transform.localRotation;
            s_exitId = exitId;
            // Clearing this field detaches the carried source from the old portal's effect.
            Source(fade) = null;
            // The exit portal's end point, measured against the camera as it will be after the teleport.
            Quaternion exitRot = exit.GetRotation();
            // The source's offset from the old portal, turned by the exit's rotation, gives the
            // same spot relative to the exit portal.
            s_exit = exit.GetPosition() + exitRot * portal.transform.InverseTransformPoint(src.transform.position);
            // Only yaw is used here. The head's offset from the player is re-applied at the target
            // position and facing. For example, a camera behind and above the player stays behind
            // and above after a 90° turn through the portal.
            Quaternion headFlat = Quaternion.Euler(0f, cam.eulerAngles.y, 0f);
            Quaternion targetFlat = Quaternion.Euler(0f, TargetRot(player).eulerAngles.y, 0f);
            Vector3 headOffset = Quaternion.Inverse(headFlat) * (cam.position - player.transform.position);
            Vector3 head = TargetPos(player) + targetFlat * headOffset;
            s_endLocal = Quaternion.Inverse(targetFlat * (Quaternion.Inverse(headFlat) * cam.rotation)) * (s_exit - head);
            // The world position is kept, so the ride starts exactly where the hum was.
            src.transform.SetParent(cam, worldPositionStays: true);
            s_startLocal = src.transform.localPosition;
            AcousticFilter f = src.GetComponent<AcousticFilter>();
            if (f != null) { f.ShapeRoot = null; f.AreaKnown = true; f.AreaRadius = 0f; f.Width = f.BaseWidth; } // detached from its portal's shape while it rides
            s_stage = Stage.Riding;
            s_t = 0f;
            s_started = Time.time;
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[acoustics] portal hum carried through, exit at " + s_exit.ToString("F0"));
        }

        /// <summary>
        /// Let runs before the switch, so with no player or a dead one the Riding case, which
        /// dereferences player, is never reached.
        /// </summary>
        internal static void Step(Transform cam)
        {
            if (s_stage == Stage.None) return;
            if (s_src == null) { Reset(); return; }
            float dt = Time.deltaTime;
            Player player = Player.m_localPlayer;
            if (s_stage != Stage.Fading && (player == null || player.IsDead() || Time.time - s_started > GiveUp)) Let();
            switch (s_stage)
            {
                case Stage.Riding:
                    s_t += dt;
                    // Eases in and out, and reaches 1 once 1.5 s have passed.
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(s_t / Glide));
                    if (s_src.transform.parent != cam) s_src.transform.SetParent(cam, worldPositionStays: true);
                    s_src.transform.localPosition = Vector3.Lerp(s_startLocal, s_endLocal, k);
                    // Landed means within 2 m of the target (squared distances are compared to
                    // avoid a square root) or no longer teleporting.
                    bool landed = (player.transform.position - TargetPos(player)).sqrMagnitude < 2f * 2f || !player.IsTeleporting();
                    // Settling waits for the full glide, the landing, and a camera back within 15
                    // m of the player.
                    if (k >= 1f && landed && (cam.position - player.transform.position).magnitude < 15f)
                    {
                        s_src.transform.SetParent(null, worldPositionStays: true);
                        s_settleFrom = s_src.transform.position;
                        s_stage = Stage.Settling;
                        s_t = 0f;
                    }
                    break;
                case Stage.Settling:
                    s_t += dt;
                    s_src.transform.position = Vector3.Lerp(s_settleFrom, s_exit, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(s_t / Settle)));
                    // If Hand can't find the exit portal yet, it returns without resetting. The
                    // stage stays Settling and the hand-over is retried every frame until it
                    // succeeds or GiveUp fades the hum out.
                    if (s_t >= Settle) Hand();
                    break;
                case Stage.Fading:
                    // The step is BaseOf per Fade seconds. With a base of 0.8, a full-volume hum
                    // reaches zero in 1 s and one at 0.4 in 0.5 s.
                    s_src.volume = Mathf.MoveTowards(s_src.volume, 0f, dt / Fade * BaseOf());
                    if (s_src.volume <= 0f) Drop();
                    break;
            }
        }

        // The carried source takes the place of the exit portal's own effect source, at the
        // intensity it has reached; the exit portal's source goes back to the old portal's effect.
        private static void Hand()
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(s_exitId) : null;
            TeleportWorld portal = found != null ? found.GetComponent<TeleportWorld>() : null;
            if (portal == null) return;
            EffectFade fade = portal.m_target_found;
            AudioSource exit = fade != null ? Source(fade) : null;
            // Without a matching exit source to take over from, the hum fades out instead.
            if (exit == null || exit.clip != s_src.clip) { Let(); return; }
            // The effect resumes at the carried volume's share of its base. For example, 0.6
            // against a base of 0.8 gives 0.75. A zero base counts as full intensity.
            float progress = BaseVolume(fade) > 0f ? s_src.volume / BaseVolume(fade) : 1f;
            Transform anchor = exit.transform; // the exit portal's effect source: where the carried one belongs
            // With world position not kept, copying the local pose puts the carried source exactly
            // where the exit source sat.
            s_src.transform.SetParent(anchor.parent, worldPositionStays: false);
            s_src.transform.localPosition = anchor.localPosition;
            s_src.transform.localRotation = anchor.localRotation;
            Source(fade) = s_src;
            Intensity(fade) = Mathf.Clamp01(progress);
            fade.SetActive(true);
            s_held = fade;
            s_heldUntil = Time.time + HoldFor;
            AcousticFilter f = s_src.GetComponent<AcousticFilter>();
            if (f != null) { f.ShapeRoot = portal.transform; f.AreaKnown = false; } // back alongside a portal
            // The old portal's effect takes the exit portal's (silenced) source.
            if (s_from != null && s_fromParent != null)
            {
                exit.transform.SetParent(s_fromParent, worldPositionStays: false);
                exit.transform.localPosition = s_fromLocal;
                exit.transform.localRotation = s_fromLocalRot;
                // The swapped-in source starts silent at intensity 0, so the old portal's effect
                // rises again from nothing.
                exit.volume = 0f;
                Source(s_from) = exit;
                Intensity(s_from) = 0f;
            }
            else Object.Destroy(exit.gameObject); // nowhere to put it
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("[acoustics] portal hum handed to the exit portal");
            Reset();
        }

        // The hum detaches from the camera and fades out.
        private static void Let()
        {
            // The hum detaches in place unless it is already back under its original parent.
            if (s_src.transform.parent != null && s_src.transform.parent != s_fromParent) s_src.transform.SetParent(null, true);
            s_stage = Stage.Fading;
        }

        /// <summary>
        /// The 0.01 floor matters when the fallback is the current volume. Without it, each step
        /// would shrink along with the volume and the fade would never reach zero.
        /// </summary>
        private static float BaseOf()
            => s_from != null && BaseVolume(s_from) > 0f ? BaseVolume(s_from) : Mathf.Max(0.01f, s_src.volume);

        private static void Drop()
        {
            if (s_from != null && s_fromParent != null)
            {
                s_src.transform.SetParent(s_fromParent, false);
                s_src.transform.localPosition = s_fromLocal;
                s_src.transform.localRotation = s_fromLocalRot;
                Source(s_from) = s_src;
                Intensity(s_from) = 0f;
                AcousticFilter f = s_src.GetComponent<AcousticFilter>();
                // The hum is shaped by the old portal's root again.
                if (f != null) { f.ShapeRoot = s_from.transform.root; f.AreaKnown = false; } // back alongside its own portal
            }
            else Object.Destroy(s_src.gameObject); // nowhere to return it to
            Reset();
        }

        internal static void Clear()
        {
            // The volume is zeroed first, so the hum returns to its portal silent.
            if (s_stage == Stage.None) return;
            // A new carry replaces whatever's still mid-carry: release the carried source outright.
            if (s_src != null) { s_src.volume = 0f; Drop(); }
            else Reset();
        }

        /// <summary>
        /// s_held and s_heldUntil are left untouched, so the hold keeps running after the carry
        /// state is cleared.
        /// </summary>
        private static void Reset()
        {
            s_stage = Stage.None;
            s_src = null;
            s_from = null;
            s_fromParent = null;
        }
    }
}
