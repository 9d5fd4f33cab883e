// Stand-in for the game's own menu and camera types (Menu, FejdStartup, GameCamera), written from the
// plug-in's callers: the game's assembly is not on this machine.
using System.Runtime.CompilerServices;
using UnityEngine;

// The in-game pause menu.
public class Menu : MonoBehaviour
{
    private static Menu s_instance;

    public GameObject m_root;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static bool IsVisible() => s_instance != null && s_instance.m_root != null && s_instance.m_root.activeInHierarchy;
}

// The main menu scene's controller; instance exists only while the main menu is loaded.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { if (m_mainMenu != null) m_mainMenu.SetActive(true); }
}

// The game camera; its audio listener sits at the local player's eyes.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private AudioListener m_listner;

    private void Awake()
    {
        instance = this;
        m_listner = GetComponentInChildren<AudioListener>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate() => UpdateListner();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateListner()
    {
        if (m_listner == null) return;
        Player player = Player.m_localPlayer;
        m_listner.transform.position = player != null ? player.GetEyePoint() : transform.position;
    }
}
