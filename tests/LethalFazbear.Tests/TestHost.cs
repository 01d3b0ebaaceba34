using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

// The engine stand-in is one world per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalFazbear.Tests
{
    /// <summary>
    /// Plays the loader's and the game's part as the example host does: the plug-in is loaded once per process
    /// (its patches can only be applied once), and each test starts a new game world on a fresh engine.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "lethalfazbear-tests-" + Environment.ProcessId, "BepInEx");
        static BaseUnityPlugin plugin;

        /// <summary>Loads the plug-in on first use, with the given .cfg text (only the first call's text counts).</summary>
        public static void Load(string cfg = null)
        {
            // The plug-in object is destroyed with each new world, but its patches stay: it is loaded once.
            if ((object)plugin != null) return;
            Paths.StubSetRoot(Root);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.CachePath);
            Application.persistentDataPath = Path.Combine(Root, "..", "save");
            ES3.SaveFolder = Application.persistentDataPath;
            if (cfg != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), cfg);
            ManualLogSource.StubEcho = false;
            plugin = Chainloader.StubLoad(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// A new game: a fresh engine world with the plug-in's runner, then the game booted in orbit, on an empty save
        /// unless the test laid one out (keepSave).
        /// </summary>
        public static void NewGame(bool keepSave = false)
        {
            Load();
            if (!keepSave && Directory.Exists(ES3.SaveFolder)) Directory.Delete(ES3.SaveFolder, true);
            StubEngine.Reset();
            ManualLogSource.StubLines.Clear();
            AudioSource.StubPlayed.Clear();
            Unity.Netcode.CustomMessagingManager.StubSent.Clear();
            UnityEngine.InputSystem.Keyboard.current.StubReset();
            // The overlay's flash deadline is a time; the fresh world's clock starts again at 0.
            typeof(ItsMe).GetField("flashUntil", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
            Runner.Create();
            GameBoot.Boot();
        }

        /// <summary>Routes to 87-Fazbear from the terminal (with enough credits) and lands there.</summary>
        public static void LandOnFazbear()
        {
            GameBoot.Terminal.groupCredits = 10000;
            GameBoot.TerminalInput("route fazbear");
            GameBoot.TerminalInput("confirm");
            Assert.True(GameBoot.Land(), "the ship did not land");
        }

        /// <summary>Puts the Source file system back to "not mounted", so the next InitFS mounts what is on disk now.</summary>
        public static void ForgetSourceContent()
        {
            const System.Reflection.BindingFlags f = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            typeof(SourceModels).GetField("fsReady", f).SetValue(null, false);
            typeof(SourceFS).GetField("ready", f).SetValue(null, false);
            ((System.Collections.IList)typeof(SourceFS).GetField("dirs", f).GetValue(null)).Clear();
            ((System.Collections.IDictionary)typeof(SourceFS).GetField("packed", f).GetValue(null)).Clear();
        }

        public static bool Logged(string part) => ManualLogSource.StubLines.Any(l => l.Contains(part));
    }
}
