// Stand-in for BepInEx's plug-in surface (BepInEx.dll): BepInPlugin, BaseUnityPlugin and Paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        internal static BepInPlugin Of(Type t) =>
            (BepInPlugin)GetCustomAttribute(t, typeof(BepInPlugin), true);
    }

    // A plug-in's main class. Config and Logger are made in the constructor, before Awake runs (and on first
    // use, should a component ever be made without running its constructor).
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), true, Metadata);
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
        internal BepInPlugin Metadata => BepInPlugin.Of(GetType())
            ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName +
                                                   " because it is missing the BepInPlugin attribute");

        protected BaseUnityPlugin()
        {
            logger = Logger;
            config = Config;
        }
    }

    // The loader's folders. The host sets them (StubSetRoot); by default <current dir>/BepInEx.
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
        public static string CachePath { get; set; }
        public static string PatcherPluginPath { get; set; }
        public static string GameRootPath { get; set; }

        static Paths() { StubSetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx")); }

        // root = the BepInEx folder: config/, plugins/, cache/, patchers/ under it; the game folder is its parent.
        public static void StubSetRoot(string bepInExRoot)
        {
            BepInExRootPath = Path.GetFullPath(bepInExRoot);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            GameRootPath = Path.GetDirectoryName(BepInExRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
    }
}
