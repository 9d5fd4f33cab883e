// The start: does the host's part and no more. Loads the plug-in as BepInEx would, builds a small
// scene, plays a world sound inside and one outside a stone hut through the game's ZSFX, runs the
// game's frames, renders the sounds through their filters, prints what the plug-in set, then
// destroys the plug-in (OnDestroy restores and unpatches).
using System;
using ElmeLix;
using UnityEngine;
using static Example.Scene;

Plugin plugin = Load();
Ground();
Hut(Vector3.zero);
Player(new Vector3(0f, 0f, -1f));
ZSFX inside = Sound("inside", new Vector3(1.5f, 1f, 1.5f));
ZSFX outside = Sound("outside", new Vector3(4f, 1f, 14f));
Run(30, inside, outside);
foreach (ZSFX z in new[] { inside, outside })
{
    AudioSource src = z.GetComponent<AudioSource>();
    AcousticFilter f = z.GetComponent<AcousticFilter>();
    float[] rms = Rms(src);
    Console.WriteLine(z.name + ": " + (f == null ? "no filter" : "gain " + f.TargetGain.ToString("F3") + ", cutoff " + f.TargetCutoff.ToString("F0")
        + " Hz, distance gain " + f.DistanceGain.ToString("F3") + ", path " + f.AcousticPath + ", direction " + Direction(f)) + ", rms L " + rms[0].ToString("F4") + " R " + rms[1].ToString("F4"));
}
AudioReverbZone zone = Array.Find(UnityEngine.Object.FindObjectsByType<AudioReverbZone>(FindObjectsInactive.Include, FindObjectsSortMode.None), r => r.name == "ElmeLixZone");
Console.WriteLine(zone == null ? "no reverb zone" : "reverb zone: room " + zone.room + " mB, decay " + zone.decayTime.ToString("F2") + " s, roomHF " + zone.roomHF + " mB");
UnityEngine.Object.Destroy(plugin.gameObject);
Host.Frame();
foreach (Exception e in Host.Exceptions) Console.WriteLine("exception: " + e);

// The direction the plug-in set for the ear render (its private m_dx, m_dy, m_dz), in the listener's frame.
static string Direction(AcousticFilter f) => "(" + string.Join(", ", Array.ConvertAll(new[] { "m_dx", "m_dy", "m_dz" },
    n => ((float)typeof(AcousticFilter).GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f)).ToString("F2"))) + ")";
