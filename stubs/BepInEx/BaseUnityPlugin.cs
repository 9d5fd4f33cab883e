// Stand-in for BepInEx's plug-in base and attributes (BepInEx is not on this machine), written from
// the plug-in's callers: [BepInPlugin], [BepInDependency] and BaseUnityPlugin with Config and Logger.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    // Where plug-ins keep their settings; the host may point it elsewhere before plug-ins start.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    // Config is <Paths.ConfigPath>/<GUID>.cfg and Logger is named after the plug-in, both from its
    // [BepInPlugin] attribute and made on first use.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ConfigFile m_config;
        ManualLogSource m_logger;
        BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
        public ConfigFile Config => m_config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        protected ManualLogSource Logger => m_logger ??= new ManualLogSource(Info.Name);
    }
}
