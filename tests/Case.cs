// Each test is one start of the plug-in on a fresh scene: the engine's objects are reset (its clock runs on),
// the settings live in a .cfg file of the test's own, and the plug-in is loaded as BepInEx loads it.
// Disposing unloads it (OnDestroy restores and unpatches), as quitting the game would.
using System;
using System.IO;
using ElmeLix;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElmeLix.Tests
{
    public abstract class Case : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "elmelix-" + Guid.NewGuid().ToString("N"));
        protected Plugin Plugin;

        protected Case(string settings = null)
        {
            Host.Reset();
            AudioSettings.outputSampleRate = 48000;
            BepInEx.Paths.ConfigPath = Folder;
            Directory.CreateDirectory(Folder);
            if (settings != null) File.WriteAllText(Config, settings);
            Plugin = Example.Scene.Load();
        }

        protected string Config => Path.Combine(Folder, ElmeLix.Plugin.Guid + ".cfg");

        public virtual void Dispose()
        {
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
            Host.Frame();
            Assert.Empty(Host.Exceptions);
            Host.Reset();
            Directory.Delete(Folder, true);
        }
    }
}
