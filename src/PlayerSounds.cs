using UnityEngine;

namespace ElmeLix
{
    // A player's own sounds, which the game plays without position, are made
    // positional on the player who made them. Cues that the player only hears
    // for themselves are left as the game plays them.
    internal static class PlayerSounds
    {
        /// <summary>
        /// Metres from a point 1 m above the player's position.
        /// </summary>
        private const float Near = 2.5f;

        // Back to where the caller left every sound that has one.
        internal static void RestoreAll()
        {
            foreach (AcousticFilter f in AcousticFilter.Live)
                if (f != null && f.ConvertedPlayer) Restore(f);
        }

        private static void Restore(AcousticFilter f)
        {
            // The saved values go back even when the filter's owner changed the source since.
            AudioSource src = f.Source;
            if (src != null)
            {
                src.spatialBlend = f.OldPlayerBlend;
                src.bypassReverbZones = f.OldPlayerBypass;
                src.minDistance = f.OldPlayerMin;
                src.maxDistance = f.OldPlayerMax;
            }
            f.ConvertedPlayer = false;
            f.Player = null;
        }

        // True when this instance belongs to a player and has been made positional;
        // otherwise the sound is left as it was.
        internal static bool Place(ZSFX z, AudioSource src)
        {
            if (!Plugin.Placement.Value)
                return false;
            // A sound already half or more positional is left alone.
            if (!Plugin.Enabled.Value || z == null || src == null || src.spatialBlend >= 0.5f)
                return false;

            AcousticFilter existing = z.GetComponent<AcousticFilter>();
            // Cues stay as the game plays them.
            if (existing != null && existing.Cue)
                return false;

            // Interface and ambient sounds are nobody's own.
            AudioMan am = AudioMan.instance;
            if (am != null && src.outputAudioMixerGroup != null)
            {
                if (src.outputAudioMixerGroup == am.m_guiMixer ||
                    src.outputAudioMixerGroup == am.m_ambientMixer)
                    return false;
            }

            Player p = Of(z.transform);
            if (p == null)
                return false;

            // Old values are saved only on the first conversion; a later call would otherwise save
            // the converted ones.
            AcousticFilter f = existing ?? z.gameObject.AddComponent<AcousticFilter>();
            if (!f.ConvertedPlayer)
            {
                f.ConvertedPlayer = true;
                f.OldPlayerBlend = src.spatialBlend;
                f.OldPlayerMin = src.minDistance;
                f.OldPlayerMax = src.maxDistance;
                f.OldPlayerBypass = src.bypassReverbZones;
            }
            src.spatialBlend = 1f;
            src.bypassReverbZones = false;
            // Raised to at least 1 m and 40 m; larger settings are kept.
            src.minDistance = Mathf.Max(src.minDistance, 1f);
            src.maxDistance = Mathf.Max(src.maxDistance, 40f);
            f.Player = p.transform;
            return true;
        }

        // Whose sound it is: the player it hangs under, else the nearest player
        // close enough to have made it.
        private static Player Of(Transform t)
        {
            Player exact = t.GetComponentInParent<Player>();
            if (exact != null)
                return exact;
            Vector3 at = t.position;
            float best = Near * Near;
            Player found = null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null)
                    continue;
                // Squared distance against 6.25, from 1 m above the player's position.
                float dist = (p.transform.position + Vector3.up - at).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    found = p;
                }
            }
            return found;
        }

        // A skill level-up fanfare, an adrenaline pop or a perfect-dodge sound: a
        // cue, what the player hears rather than what anything has said.
        internal static bool IsCue(EffectList e)
        {
            // Every player's effect lists are checked, not only the local player's.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null)
                    continue;
                if (e == p.m_skillLevelupEffects || e == p.m_adrenalinePopEffects ||
                    e == p.m_perfectDodgeEffects)
                    return true;
            }
            return false;
        }

        // A filter which is already there is reused rather than added twice.
        internal static void MarkCue(GameObject[] made)
        {
            foreach (GameObject o in made)
            {
                if (o == null)
                    continue;
                foreach (ZSFX z in o.GetComponentsInChildren<ZSFX>(true))
                {
                    if (z.GetComponent<AudioSource>() == null)
                        continue;
                    AcousticFilter f = z.GetComponent<AcousticFilter>();
                    if (f == null) f = z.gameObject.AddComponent<AcousticFilter>();
                    // Marked as a cue, so Place leaves it as the game plays it. A cue that played
                    // on awake was made positional before it was marked: that is undone.
                    f.Cue = true;
                    f.Active = false;
                    if (f.ConvertedPlayer) Restore(f);
                }
            }
        }
    }
}
