/*
 * Reads settings through BepInEx config and applies every Harmony patch in the assembly on load;
 * on unload it puts game state back, stops the subsystems and removes the patches. Settings are
 * bound in Awake before PatchAll, because patched methods such as the ocean and portal hooks read
 * Plugin.Enabled and the other entries as soon as they run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace ElmeLix;
// Acoustics: wall muffling, measured room reverb, realistic distance falloff,
// headphone direction cues, an ocean placed at the shore, and the portal hum
// carried through a teleport.

[BepInPlugin(Guid, "Acoustics", Version)]
[BepInDependency("Azumatt.ProximityVoiceChat", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("kajetan.valheim.stackify", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// Also serves as the Harmony id, so UnpatchSelf removes only the patches made under this plugin.
  /// </summary>
  public const string Guid = "example.valheim.acoustics";
  public const string Version = "0.3.0";

  internal static ManualLogSource Log;
  /// <summary>
  /// Static so that patch classes and helpers read the live values directly, with no reference to
  /// the plugin instance.
  /// </summary>
  internal static ConfigEntry<bool> Enabled, RoomReverb, Occlusion, Hrtf, RealDistance, DebugLog;
  internal static ConfigEntry<float> ReverbStrength, OcclusionStrength, HrtfStrength;
  

  // Config panels lay out alphabetically unless said otherwise; explicit
  // numbers keep the master toggle at the top and the fine grain at the bottom.
  public sealed class ConfigurationManagerAttributes
  {
    public bool? IsAdvanced { get; set; }
    public int? Order { get; set; }
  }
  /// <summary>
  /// Counts down once per Setting call, so entries get orders in binding order: Enabled 1000, Room
  /// reverb 999, and so on down to Debug log 992.
  /// </summary>
  private int m_order = 1000;

  private ConfigEntry<T> Setting<T>(string section, string key, T value, string description,
    AcceptableValueBase range = null, bool advanced = false)
  {
    return Config.Bind(section, key, value, new ConfigDescription(description, range,
      new ConfigurationManagerAttributes { Order = m_order--, IsAdvanced = advanced ? true : (bool?)null }));
  }

  private void Awake()
  {
    // Assigned first so that anything running later in Awake can already log.
    Log = Logger;

    Enabled = Setting("General", "Enabled", true,
      "Master switch. Off: the game's own reverb and no muffling.");
    RoomReverb = Setting("General", "Room reverb", true,
      "Reverb from the space you're in: rays measure how enclosed it is, how big " +
      "and what it's made of (stone rings, wood is warmer, soil and open sky swallow " +
      "sound). Replaces the game's distance-only reverb indoors; outdoors it blends " +
      "back to the game's own.");
    RealDistance = Setting("General", "Realistic distance", true,
      "Sounds get quieter with distance the way real sound does (6 dB each time " +
      "the distance doubles, from the distance the game plays them at full volume), " +
      "instead of the game's own curves, which cut many sounds off within a few " +
      "metres (a hearth is silent 10 m away). The air still dulls them on top.");
    Occlusion = Setting("General", "Muffling", true,
      "Sounds behind walls, buildings or hills are muffled and quieter, " +
      "more so through several layers.");
    Hrtf = Setting("General", "HRTF (headphones)", true,
      "Where a sound is around your head: a tiny delay and muffling for the far ear, " +
      "duller sounds from behind, and the outer ear's cue for above and below, instead " +
      "of plain left/right panning. Made for headphones; turn off on speakers.");

    ReverbStrength = Setting("Tuning", "Reverb strength", 1.0f,
      "How loud the room's reverb is (1 = as measured).", new AcceptableValueRange<float>(0f, 2f));
    HrtfStrength = Setting("Tuning", "HRTF strength", 1.0f,
      "How strong the direction cues are: the far ear's dulling and level drop, the shading " +
      "from behind, the delay between the ears (1 = as modelled, 2 = exaggerated).",
      new AcceptableValueRange<float>(0f, 2f));
    OcclusionStrength = Setting("Tuning", "Muffling strength", 1.0f,
      "How much walls muffle and quieten sounds (1 = as designed, 0 = none).",
      new AcceptableValueRange<float>(0f, 1.5f));
    DebugLog = Setting("Debug", "Debug log", false,
      "Logs the measured space every few seconds and each muffled sound.", advanced: true);

    m_harmony = new Harmony(Guid);
    // Picks up every [HarmonyPatch] class in the assembly, including nested ones such as the
    // portal Through patch.
    m_harmony.PatchAll(typeof(Plugin).Assembly);
    Log.LogInfo($"Acoustics {Version}");
  }

  private void OnDestroy()
  {
    // Filters are released first; PlayerSounds.RestoreAll then walks AcousticFilter.Live to put
    // back each converted source's spatial blend, reverb bypass and distances.
    AcousticFilter.ReleaseAll(); // give the mixer parameters back
    PlayerSounds.RestoreAll();
    Ambience.RestorePlaced();
    Room.Shutdown();
    Batch.Shutdown();
    Bounces.Shutdown();
    // Completes any scheduled shore raycast job before freeing its native buffers.
    Ocean.Dispose();
    Directions.Shutdown();
    // Null-conditional because Awake may have stopped before the Harmony instance was created.
    m_harmony?.UnpatchSelf();
  }

  private Harmony m_harmony;
}
