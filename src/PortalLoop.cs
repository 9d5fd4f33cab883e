using HarmonyLib;
using UnityEngine;

namespace ElmeLix;

// When the local player steps through a portal, the entry portal's hum
// goes along: it rides with the camera through the teleport, glides to
// where the exit portal will sit around the view, settles onto the exit
// and is handed to the exit portal's own fade. If that can't happen it
// fades out and goes back to the entry portal.
internal static class PortalLoop
{
  private const float Glide = 1.5f;   // seconds to move from the entry's place to the exit's around the camera
  private const float Settle = 0.5f;  // seconds to move from the camera onto the exit
  private const float Fade = 1f;      // seconds to fade out when it can't be handed over
  private const float GiveUp = 40f;   // seconds before a ride that never lands is abandoned

  private enum Stage { None, Riding, Settling, Fading }

  private static Stage s_stage;
  private static AudioSource s_src;
  private static EffectFade s_from;
  private static Transform s_fromParent;
  private static Vector3 s_fromLocal, s_startLocal, s_endLocal, s_exit, s_settleFrom;
  private static Quaternion s_fromLocalRot;
  private static ZDOID s_exitId;
  private static float s_t, s_started;

  private static void Take(TeleportWorld portal, EffectFade fade, AudioSource src, ZDO exit, ZDOID exitId,
    Player player, Transform cam)
  {
    s_src = src;
    s_from = fade;
    s_fromParent = src.transform.parent;
    s_fromLocal = src.transform.localPosition;
    s_fromLocalRot = src.transform.localRotation;
    s_exitId = exitId;
    // Clearing the entry fade's reference keeps it from fading or moving the carried source while
    // it rides.
    Source(fade) = null; // the entry's fade lets go of it

    // Where the hum sits at the entry, placed the same way at the exit.
    Quaternion exitRot = exit.GetRotation();
    // The hum's offset in the entry portal's local space is rotated by the exit's rotation, so it
    // sits at the same spot relative to the exit.
    s_exit = exit.GetPosition() + exitRot * portal.transform.InverseTransformPoint(src.transform.position);

    // Where the camera will be once the player lands: the same offset
    // from the player, turned to the player's new heading.
    Quaternion camYaw = Quaternion.Euler(0f, cam.eulerAngles.y, 0f);
    Quaternion targetYaw = Quaternion.Euler(0f, TargetRot(player).eulerAngles.y, 0f);
    // The camera offset is expressed in yaw-free space; re-yawing it with the target heading
    // predicts the camera after landing.
    Vector3 offset = Quaternion.Inverse(camYaw) * (cam.position - player.transform.position);
    Vector3 camAfter = TargetPos(player) + targetYaw * offset;
    // The end point is expressed in the predicted camera frame, so a local position lerped under
    // the camera lands on the exit spot.
    s_endLocal = Quaternion.Inverse(targetYaw * (Quaternion.Inverse(camYaw) * cam.rotation)) * (s_exit - camAfter);

    // World position is kept when parenting, so the glide starts exactly where the hum was.
    src.transform.SetParent(cam, true);
    s_startLocal = src.transform.localPosition;

    var a = src.GetComponent<AcousticFilter>();
    if (a != null)
    {
      a.ShapeRoot = null;
      a.AreaKnown = true;
      // A zero-radius known area makes the hum act as a point source while it rides.
      a.AreaRadius = 0f;
      a.Width = a.BaseWidth;
    }

    s_stage = Stage.Riding;
    s_t = 0f;
    s_started = Time.time;
    if (Plugin.DebugLog.Value)
      Plugin.Log.LogInfo("[acoustics] portal hum carried through, exit at " + s_exit.ToString("F0"));
  }

  internal static void Step(Transform cam)
  {
    if (s_stage == Stage.None) return;
    if (s_src == null) { Reset(); return; }

    float dt = Time.deltaTime;
    Player player = Player.m_localPlayer;
    // A dead or missing player, or a ride past 40 s, switches to fading; a source already fading
    // is left alone.
    if (s_stage != Stage.Fading
      && (player == null || player.IsDead() || Time.time - s_started > GiveUp))
      Let();

    switch (s_stage)
    {
      case Stage.Riding:
      {
        s_t += dt;
        // Example: 0.75 s into a 1.5 s glide, k is 0.5.
        float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(s_t / Glide));
        // Parent is re-asserted each frame in case the camera transform is replaced during the
        // teleport.
        if (s_src.transform.parent != cam) s_src.transform.SetParent(cam, true);
        s_src.transform.localPosition = Vector3.Lerp(s_startLocal, s_endLocal, k);

        // Landed: at the target, or no longer teleporting.
        bool landed = (player.transform.position - TargetPos(player)).sqrMagnitude < 4f
          || !player.IsTeleporting();
        // Besides landing, the camera must be within 15 m of the player, so a camera still
        // catching up holds the ride.
        if (k >= 1f && landed && (cam.position - player.transform.position).magnitude < 15f)
        {
          s_src.transform.SetParent(null, true);
          s_settleFrom = s_src.transform.position;
          s_stage = Stage.Settling;
          s_t = 0f;
        }
        break;
      }
      case Stage.Settling:
        s_t += dt;
        s_src.transform.position = Vector3.Lerp(s_settleFrom, s_exit,
          Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(s_t / Settle)));
        if (s_t >= Settle) Hand();
        break;
      case Stage.Fading:
        // Volume drops by the base level over one Fade span: a base of 0.8 falls to zero in one
        // second.
        s_src.volume = Mathf.MoveTowards(s_src.volume, 0f, dt / Fade * BaseOf());
        if (s_src.volume <= 0f) Drop();
        break;
    }
  }

  private static void Hand()
  {
    ZNetScene scene = ZNetScene.instance;
    GameObject go = scene != null ? scene.FindInstance(s_exitId) : null;
    TeleportWorld exit = go != null ? go.GetComponent<TeleportWorld>() : null;
    // Hand is retried every frame while in Settling until the exit portal loads or the 40 s limit
    // ends the ride.
    if (exit == null) return; // not there yet; tried again next frame

    EffectFade fade = exit.m_target_found;
    AudioSource own = fade != null ? Source(fade) : null;
    // A different clip at the exit cannot continue seamlessly, so the hum fades out instead.
    if (own == null || own.clip != s_src.clip) { Let(); return; }

    // The carried volume becomes the exit fade's intensity, so the exit resumes at the same
    // loudness; a zero base volume counts as full.
    float level = BaseVolume(fade) > 0f ? s_src.volume / BaseVolume(fade) : 1f;
    Transform slot = own.transform;
    s_src.transform.SetParent(slot.parent, false);
    s_src.transform.localPosition = slot.localPosition;
    s_src.transform.localRotation = slot.localRotation;
    Source(fade) = s_src;
    Intensity(fade) = Mathf.Clamp01(level);

    var a = s_src.GetComponent<AcousticFilter>();
    if (a != null)
    {
      a.ShapeRoot = exit.transform;
      a.AreaKnown = false;
    }

    // The exit's own source takes the carried one's place at the entry, silent.
    if (s_from != null && s_fromParent != null)
    {
      own.transform.SetParent(s_fromParent, false);
      own.transform.localPosition = s_fromLocal;
      own.transform.localRotation = s_fromLocalRot;
      own.volume = 0f;
      Source(s_from) = own;
      Intensity(s_from) = 0f;
    }
    else Object.Destroy(own.gameObject);

    if (Plugin.DebugLog.Value)
      Plugin.Log.LogInfo("[acoustics] portal hum handed to the exit portal");
    Reset();
  }

  private static void Let()
  {
    Transform parent = s_src.transform.parent;
    // Left under the camera it would keep following the view; any parent other than the entry's
    // original one is detached in place.
    if (parent != null && parent != s_fromParent)
      s_src.transform.SetParent(null, true);
    s_stage = Stage.Fading;
  }

  private static float BaseOf()
  {
    if (s_from != null && BaseVolume(s_from) > 0f) return BaseVolume(s_from);
    // The floor of 0.01 keeps the fade rate above zero, so a silent base still ends the fade.
    return Mathf.Max(0.01f, s_src.volume);
  }

  private static void Drop()
  {
    if (s_from != null && s_fromParent != null)
    {
      // Back to the entry portal, silent, for its fade to take up again.
      s_src.transform.SetParent(s_fromParent, false);
      s_src.transform.localPosition = s_fromLocal;
      s_src.transform.localRotation = s_fromLocalRot;
      Source(s_from) = s_src;
      Intensity(s_from) = 0f;
      var a = s_src.GetComponent<AcousticFilter>();
      if (a != null)
      {
        a.ShapeRoot = s_from.transform.root;
        a.AreaKnown = false;
      }
    }
    else Object.Destroy(s_src.gameObject);
    Reset();
  }

  internal static void Clear()
  {
    if (s_stage == Stage.None) return;
    if (s_src != null)
    {
      // Muting first lets Drop return the source silent to the entry portal, to fade back in from
      // there.
      s_src.volume = 0f;
      Drop();
      return;
    }
    Reset();
  }

  private static void Reset()
  {
    s_stage = Stage.None;
    s_src = null;
    s_from = null;
    s_fromParent = null;
  }

  private static readonly AccessTools.FieldRef<EffectFade, AudioSource> Source =
    AccessTools.FieldRefAccess<EffectFade, AudioSource>("m_audioSource");
  private static readonly AccessTools.FieldRef<EffectFade, float> Intensity =
    AccessTools.FieldRefAccess<EffectFade, float>("m_intensity");
  private static readonly AccessTools.FieldRef<EffectFade, float> BaseVolume =
    AccessTools.FieldRefAccess<EffectFade, float>("m_baseVolume");
  private static readonly AccessTools.FieldRef<Player, Vector3> TargetPos =
    AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
  private static readonly AccessTools.FieldRef<Player, Quaternion> TargetRot =
    AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportTargetRot");

  // The local player has just started a teleport through this portal.
  [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
  private static class Through
  {
    private static void Postfix(TeleportWorld __instance, Player player)
    {
      if (!Plugin.Enabled.Value || player == null || player != Player.m_localPlayer
        || !player.IsTeleporting())
        return;

      EffectFade fade = __instance.m_target_found;
      AudioSource src = fade != null ? Source(fade) : null;
      if (src == null || !src.isPlaying || src.volume < 0.01f) return;

      AudioListener listener = AudioMan.instance != null
        ? AudioMan.instance.GetActiveAudioListener() : null;
      ZNetView view = __instance.GetComponent<ZNetView>();
      if (listener == null || view == null || view.GetZDO() == null) return;

      ZDOID exitId = view.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
      ZDO exit = ZDOMan.instance.GetZDO(exitId);
      if (exit == null) return;

      // A ride still in progress is dropped first, since only one hum is carried at a time.
      Clear();
      Take(__instance, fade, src, exit, exitId, player, listener.transform);
    }
  }
}
