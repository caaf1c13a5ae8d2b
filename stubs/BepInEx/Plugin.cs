// Stand-in for BepInEx (the mod loader, which cannot be had here): the plugin attribute, the plugin
// base class and the loader's folders.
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
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Reads the plugin's BepInPlugin attribute; makes its log source and its config file (Paths.ConfigPath/GUID.cfg).
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            if (Paths.ConfigPath == null) throw new InvalidOperationException("Paths.GameRootPath is not set.");
            Directory.CreateDirectory(Paths.ConfigPath);
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The game's folder. Stand-in: whoever plays the game's part sets it.
        public static string GameRootPath { get; set; }

        public static string BepInExRootPath => GameRootPath == null ? null : Path.Combine(GameRootPath, "BepInEx");

        public static string PluginPath => BepInExRootPath == null ? null : Path.Combine(BepInExRootPath, "plugins");

        public static string ConfigPath => BepInExRootPath == null ? null : Path.Combine(BepInExRootPath, "config");
    }
}
