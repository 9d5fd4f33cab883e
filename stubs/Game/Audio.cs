// Stand-in for the game's own audio types (ZSFX, AudioMan, EffectFade, EnvMan, EnvSetup), written from the
// plug-in's callers: the game's assembly is not on this machine.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

// A sound effect: picks a clip, pitch and volume for the AudioSource beside it and plays it.
public class ZSFX : MonoBehaviour
{
    internal static readonly List<ZSFX> s_instances = new List<ZSFX>();

    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_playOnAwake = true;
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    public bool m_fadeOutOnAwake;
    public float m_fadeOutDelay;
    public float m_fadeOutDuration = 1f;
    public bool m_distanceReverb = true;
    public bool m_useCustomReverbDistance;
    public float m_customReverbDistance = 10f;
    // Pitch drop given to a far sound heard through reverb, at full reverb mix.
    private const float ReverbPitchDrop = 0.05f;

    private AudioSource m_audioSource;
    private float m_basePitch = 1f;
    private float m_pitchModifier = 1f;
    private float m_reverbPitchModifier;
    private float m_baseSpread;
    private float m_baseVolume = 1f;
    private float m_playTime;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null) return;
        m_baseSpread = m_audioSource.spread;
        if (m_playOnAwake) Play();
    }

    private void OnEnable() => s_instances.Add(this);
    private void OnDisable() => s_instances.Remove(this);
    private void Update() => CustomUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        if (m_audioSource == null) return;
        if (m_audioClips.Length > 0) m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        m_basePitch = Random.Range(m_minPitch, m_maxPitch);
        m_baseVolume = Random.Range(m_minVol, m_maxVol);
        m_audioSource.volume = m_baseVolume;
        m_playTime = 0f;
        UpdateReverb();
        m_audioSource.pitch = m_basePitch * m_pitchModifier * (1f - m_reverbPitchModifier);
        m_audioSource.Play();
    }

    // Far sounds get more reverb, and a slight pitch drop with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateReverb()
    {
        AudioListener listener = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
        if (!m_distanceReverb || listener == null || m_audioSource.spatialBlend <= 0f)
        {
            m_reverbPitchModifier = 0f;
            return;
        }
        float range = m_useCustomReverbDistance ? m_customReverbDistance : 64f;
        float mix = Mathf.Clamp01(Vector3.Distance(listener.transform.position, transform.position) / range);
        m_audioSource.reverbZoneMix = mix;
        m_reverbPitchModifier = mix * ReverbPitchDrop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float dt)
    {
        if (m_audioSource == null || !m_audioSource.isPlaying) return;
        m_playTime += dt;
        if (m_fadeOutOnAwake && m_playTime > m_fadeOutDelay)
            m_audioSource.volume = m_baseVolume * (1f - Mathf.Clamp01((m_playTime - m_fadeOutDelay) / Mathf.Max(0.001f, m_fadeOutDuration)));
        m_audioSource.pitch = m_basePitch * m_pitchModifier * (1f - m_reverbPitchModifier);
    }

    public bool IsLooping()
    {
        AudioSource src = m_audioSource != null ? m_audioSource : GetComponent<AudioSource>();
        return src != null && src.loop;
    }

    // AudioMan mutes the loops beyond its limit and lets the others through.
    public void ConcurrencyEnable() { if (m_audioSource != null) m_audioSource.mute = false; }
    public void ConcurrencyDisable() { if (m_audioSource != null) m_audioSource.mute = true; }
}

// The game's audio manager: ambient, wind and ocean loops, random and lava ambience, loop limits and
// mixer snapshots.
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixerGroup m_ambientMixer;
    public AudioMixerGroup m_guiMixer;
    public AudioMixerSnapshot m_defaultSnapshot, m_indoorSnapshot, m_menuSnapshot;
    public float m_snapshotTransitionTime = 2f;
    public float m_ambientFadeTime = 2f;
    public AudioClip m_windAudio, m_oceanAudio;
    public float m_oceanDepthTreshold = 10f;
    public List<GameObject> m_randomAmbients = new List<GameObject>();
    public float m_randomAmbientInterval = 5f, m_randomMinDistance = 5f, m_randomMaxDistance = 20f;
    public GameObject m_lavaAmbient;
    public float m_lavaAmbientInterval = 4f, m_lavaAmbientRange = 30f;
    public int m_maxLoopingSfx = 32;

    private AudioSource m_ambientLoopSource, m_windLoopSource, m_oceanAmbientSource;
    private readonly List<ZSFX> m_loopingSfx = new List<ZSFX>();
    private AudioListener m_activeAudioListener;
    private AudioMixerSnapshot m_currentSnapshot;
    private bool m_indoor;
    private float m_randomAmbientTimer, m_lavaAmbientTimer;

    private void Awake()
    {
        instance = this;
        m_ambientLoopSource = Loop("ambient", null);
        m_windLoopSource = Loop("wind", m_windAudio);
        m_oceanAmbientSource = Loop("ocean", m_oceanAudio);
    }

    private AudioSource Loop(string name, AudioClip clip)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        AudioSource src = go.AddComponent<AudioSource>();
        src.outputAudioMixerGroup = m_ambientMixer;
        src.loop = true;
        src.volume = 0f;
        src.clip = clip;
        if (clip != null) src.Play();
        return src;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateAmbientLoop(dt);
        UpdateWindAmbience();
        UpdateOceanAmbiance(dt);
        UpdateRandomAmbient(dt);
        UpdateLavaAmbient(dt);
        UpdateLoopingConcurrency();
        UpdateSnapshots(dt, FejdStartup.instance != null || Menu.IsVisible());
    }

    public AudioListener GetActiveAudioListener()
    {
        if (m_activeAudioListener != null && m_activeAudioListener.isActiveAndEnabled) return m_activeAudioListener;
        m_activeAudioListener = null;
        foreach (AudioListener l in FindObjectsByType<AudioListener>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (l != null && l.isActiveAndEnabled) return m_activeAudioListener = l;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIndoor(bool indoor) => m_indoor = indoor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSnapshots(float dt, bool inMenu)
    {
        AudioMixerSnapshot want = inMenu ? m_menuSnapshot : m_indoor ? m_indoorSnapshot : m_defaultSnapshot;
        if (want == m_currentSnapshot) return;
        m_currentSnapshot = want;
        if (want != null) want.TransitionTo(m_snapshotTransitionTime);
    }

    // The environment's ambient loop, faded out before a change of clip and back in after it.
    private void UpdateAmbientLoop(float dt)
    {
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        AudioClip want = env != null ? env.m_ambientLoop : null;
        AudioSource src = m_ambientLoopSource;
        float step = dt / Mathf.Max(0.01f, m_ambientFadeTime);
        if (src.clip == want) { if (want != null) src.volume = Mathf.MoveTowards(src.volume, 1f, step); return; }
        src.volume = Mathf.MoveTowards(src.volume, 0f, step);
        if (src.volume > 0f) return;
        src.clip = want;
        if (want != null) src.Play();
    }

    private void UpdateWindAmbience()
    {
        m_windLoopSource.volume = EnvMan.instance != null ? Mathf.Clamp01(EnvMan.instance.GetWindIntensity()) : 0f;
    }

    // The ocean loop is heard where the water in the listener's zone or a zone beside it (at the zone's
    // centre) is deeper than the threshold, so on a shore too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateOceanAmbiance(float dt)
    {
        AudioListener listener = GetActiveAudioListener();
        ZoneSystem zs = ZoneSystem.instance;
        bool ocean = false;
        if (listener != null && zs != null)
        {
            Vector2s at = ZoneSystem.GetZone(listener.transform.position);
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    ocean |= zs.m_waterLevel - zs.GetGroundHeight(ZoneSystem.GetZonePos(new Vector2s(at.x + x, at.y + z))) > m_oceanDepthTreshold;
        }
        m_oceanAmbientSource.volume = Mathf.MoveTowards(m_oceanAmbientSource.volume, ocean ? 1f : 0f,
            dt / Mathf.Max(0.01f, m_ambientFadeTime));
    }

    // Every interval one of the random ambients plays at a random spot around the listener. It fades out in
    // its last second and is removed at one and a half clip lengths.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRandomAmbient(float dt)
    {
        m_randomAmbientTimer += dt;
        if (m_randomAmbientTimer < m_randomAmbientInterval) return;
        m_randomAmbientTimer = 0f;
        AudioListener listener = GetActiveAudioListener();
        if (m_randomAmbients.Count == 0 || listener == null) return;
        GameObject prefab = m_randomAmbients[Random.Range(0, m_randomAmbients.Count)];
        if (prefab == null) return;
        Vector3 pos = listener.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward
            * Random.Range(m_randomMinDistance, m_randomMaxDistance);
        GameObject go = Instantiate(prefab, pos, Quaternion.identity, transform);
        ZSFX sfx = go.GetComponent<ZSFX>();
        AudioSource src = go.GetComponent<AudioSource>();
        if (sfx == null || src == null) return;
        sfx.Play();
        if (src.loop || src.clip == null) return;
        sfx.m_fadeOutOnAwake = true;
        sfx.m_fadeOutDuration = 1f;
        sfx.m_fadeOutDelay = src.clip.length - 1f;
        TimedDestruction timed = go.AddComponent<TimedDestruction>();
        timed.m_timeout = src.clip.length * 1.5f;
        timed.Trigger();
    }

    // Now and then a lava sound plays on the ash lands ground near the listener.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLavaAmbient(float dt)
    {
        m_lavaAmbientTimer += dt;
        if (m_lavaAmbientTimer < m_lavaAmbientInterval) return;
        m_lavaAmbientTimer = 0f;
        AudioListener listener = GetActiveAudioListener();
        if (m_lavaAmbient == null || listener == null) return;
        Vector3 p = listener.transform.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward
            * Random.Range(0f, m_lavaAmbientRange);
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm == null || hm.GetBiome(p, 0.02f, false) != Heightmap.Biome.AshLands || !Heightmap.GetHeight(p, out float h)) return;
        ZSFX sfx = Instantiate(m_lavaAmbient, new Vector3(p.x, h, p.z), Quaternion.identity).GetComponent<ZSFX>();
        if (sfx != null) sfx.Play();
    }

    // Only the nearest looping sounds stay audible.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLoopingConcurrency()
    {
        m_loopingSfx.Clear();
        foreach (ZSFX z in ZSFX.s_instances)
            if (z != null && z.IsLooping()) m_loopingSfx.Add(z);
        AudioListener listener = GetActiveAudioListener();
        if (listener == null) return;
        Vector3 at = listener.transform.position;
        m_loopingSfx.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
        for (int i = 0; i < m_loopingSfx.Count; i++)
        {
            if (i < m_maxLoopingSfx) m_loopingSfx[i].ConcurrencyEnable();
            else m_loopingSfx[i].ConcurrencyDisable();
        }
    }
}

// Fades an effect's sound in while active and out while not.
public class EffectFade : MonoBehaviour
{
    public float m_fadeDuration = 1f;

    private AudioSource m_audioSource;
    private float m_baseVolume;
    private float m_intensity;
    private bool m_active = true;

    private void Awake()
    {
        m_audioSource = GetComponentInChildren<AudioSource>();
        if (m_audioSource != null) m_baseVolume = m_audioSource.volume;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActive(bool active)
    {
        if (m_active == active) return;
        m_active = active;
        if (active && m_audioSource != null && !m_audioSource.isPlaying) m_audioSource.Play();
    }

    private void Update()
    {
        m_intensity = Mathf.MoveTowards(m_intensity, m_active ? 1f : 0f, Time.deltaTime / Mathf.Max(0.01f, m_fadeDuration));
        if (m_audioSource == null) return;
        m_audioSource.volume = m_baseVolume * m_intensity;
        if (m_intensity <= 0f && m_audioSource.isPlaying) m_audioSource.Stop();
    }
}

public class EnvSetup
{
    public bool m_isWet, m_isFreezing, m_isCold;
    public AudioClip m_ambientLoop;
}

// The weather: the current environment and the wind (direction in xyz, intensity in w).
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>
    /// Nothing in this stub ever sets the environment. GetCurrentEnvironment therefore gives null,
    /// IsFreezing and IsCold give false, and AudioMan's ambient loop keeps no clip and stays
    /// silent. The game's EnvMan changes its environment with the weather.
    /// </summary>
    private EnvSetup m_currentEnv;
    /// <summary>
    /// Nothing in this stub changes the wind. GetWindIntensity always gives 0 and GetWindDir always
    /// gives +z, so AudioMan holds the wind loop at volume 0. In the game, the wind's direction and
    /// strength change over time.
    /// </summary>
    private Vector4 m_wind = new Vector4(0f, 0f, 1f, 0f);

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public Vector3 GetWindDir() => new Vector3(m_wind.x, m_wind.y, m_wind.z);
    public float GetWindIntensity() => m_wind.w;
    public static bool IsFreezing() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isFreezing;
    public static bool IsCold() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isCold;
}
