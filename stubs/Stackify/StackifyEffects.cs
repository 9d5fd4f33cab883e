// Stand-in for the stacking plug-in's effects (WiresStackify, another plug-in, not on this machine), written from
// the plug-in's callers (src/Stackify.cs): only the members it reaches by name.
using UnityEngine;

namespace WiresStackify
{
    public static class StackifyEffects
    {
        // How far from the listener the opening is heard at most, so a far chest is still heard.
        private const float Reach = 2f;

        // The container's opening sound, played near the listener in the container's direction.
        public static void PlayContainerOpening(Container container)
        {
            if (container == null) return;
            foreach (EffectList.EffectData d in container.m_openEffects.m_effectPrefabs)
                if (d != null && d.m_enabled && d.m_prefab != null) PlayNow(d.m_prefab, Near(container.transform.position));
        }

        // The point on the way from the listener to the source, at most Reach from the listener.
        public static Vector3 Near(Vector3 source)
        {
            AudioListener ear = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
            return ear != null ? Vector3.MoveTowards(ear.transform.position, source, Reach) : source;
        }

        // An instance of the prefab at the point, its sounds started at once.
        public static GameObject PlayNow(GameObject prefab, Vector3 at)
        {
            GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
            foreach (ZSFX z in go.GetComponentsInChildren<ZSFX>())
                if (!z.m_playOnAwake) z.Play(); // one that plays on awake has started already
            return go;
        }
    }
}
