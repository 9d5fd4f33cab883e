using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

// The player's own sounds (jump, land, grunts, footsteps) play flat in
// the game; here they're made spatial and tied to the player they
// belong to.
internal static class PlayerSounds
{
  // Put back before the component is destroyed, or game state leaks.
  internal static void RestoreAll()
  {
    foreach (var a in AcousticFilter.Live)
      if (a != null && a.ConvertedPlayer)
      {
        var src = a.Source;
        if (src != null)
        {
          // Every field saved on conversion is written back, so the source returns to the game's
          // flat playback.
          src.spatialBlend = a.OldPlayerBlend;
          src.bypassReverbZones = a.OldPlayerBypass;
          src.minDistance = a.OldPlayerMin;
          src.maxDistance = a.OldPlayerMax;
        }
        a.ConvertedPlayer = false;
        a.Player = null;
      }
  }

  private const float Near = 2.5f; // metres from the head to count as the player's

  internal static bool Place(ZSFX z, AudioSource src)
  {
    if (!Plugin.Enabled.Value || z == null || src == null) return false;
    // A blend of 0.5 or more counts as spatial already and is left alone; only near-flat sources
    // are converted.
    if (src.spatialBlend >= 0.5f) return false; // already spatial
    var cue = z.GetComponent<AcousticFilter>(); // known cues stay flat
    if (cue != null && cue.Cue) return false;

    // UI and ambient sounds run through their own mixers no matter
    // what shares their root — they stay flat.
    var am = AudioMan.instance;
    if (am != null && src.outputAudioMixerGroup != null
      && (src.outputAudioMixerGroup == am.m_guiMixer
        || src.outputAudioMixerGroup == am.m_ambientMixer))
      return false;

    var player = Of(z.transform);
    if (player == null) return false;

    // An existing filter is reused, so one object never carries two.
    var a = cue ?? z.gameObject.AddComponent<AcousticFilter>();

    // Converted once; the old settings are kept so they can be put back.
    if (!a.ConvertedPlayer)
    {
      a.ConvertedPlayer = true;
      a.OldPlayerBlend = src.spatialBlend;
      a.OldPlayerMin = src.minDistance;
      a.OldPlayerMax = src.maxDistance;
      a.OldPlayerBypass = src.bypassReverbZones;
    }

    src.spatialBlend = 1f;
    src.bypassReverbZones = false;
    // Max keeps larger game distances: full volume to at least 5 m, rolloff running to at least 40
    // m.
    src.minDistance = Mathf.Max(src.minDistance, 5f);
    src.maxDistance = Mathf.Max(src.maxDistance, 40f);

    a.Player = player.transform; // wins over any position hint
    return true;
  }

  internal static Transform At(Vector3 at)
  {
    // The player whose head is nearest to this point, if one is close enough.
    Player hit = null;
    // The search starts at 2.5 m squared (6.25), so players farther than that from the point are
    // never chosen.
    float best = Near * Near;
    foreach (var p in Player.GetAllPlayers())
    {
      if (p == null) continue;
      // The head is taken as one metre above the player's transform position.
      float d = (p.transform.position + Vector3.up - at).sqrMagnitude;
      if (d < best) { best = d; hit = p; }
    }
    return hit != null ? hit.transform : (Transform)null;
  }

  private static Player Of(Transform t)
  {
    // Sounds parented on the player are found through the parent chain.
    // If not, the nearest player's head within reach owns it.
    var up = t.GetComponentInParent<Player>();
    if (up != null) return up;

    Vector3 p = t.position;
    float best = Near * Near;
    Player who = null;
    foreach (var x in Player.GetAllPlayers())
    {
      if (x == null) continue;
      float d = (x.transform.position + Vector3.up - p).sqrMagnitude;
      if (d < best) { best = d; who = x; }
    }
    return who;
  }

  // Level-up, adrenaline and perfect-dodge cues keep the game's own
  // handling (marked once when they're instantiated).
  internal static bool IsCue(EffectList e)
  {
    foreach (var p in Player.GetAllPlayers())
    {
      if (p == null) continue;
      // A player's effect lists are compared by reference, so a cue counts only if it is the same
      // list object.
      if (e == p.m_skillLevelupEffects || e == p.m_adrenalinePopEffects
        || e == p.m_perfectDodgeEffects)
        return true;
    }
    return false;
  }

  internal static void MarkCue(GameObject[] made)
  {
    foreach (var go in made)
    {
      if (go == null) continue;
      // Inactive children are included, so sounds not yet enabled are marked too.
      foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
        if (z.GetComponent<AudioSource>() != null)
        {
          var a = z.GetComponent<AcousticFilter>()
            ?? z.gameObject.AddComponent<AcousticFilter>();
          a.Cue = true;
          a.Active = false; // natural rules only, never overridden
        }
    }
  }
}
