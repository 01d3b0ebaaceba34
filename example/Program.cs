// The example host: the game can't run here, so this program does the mod loader's and the game's part on
// the stand-ins in stubs/. It lays out a BepInEx folder, loads what is in its plugins folder and then the
// plug-in through the BepInEx stand-in (which runs Plugin.Awake), boots the game stand-in, carries out the steps
// given on the command line and prints what the plug-in did: its log lines and a short summary of the state.
//
//   dotnet run --project example -- [--root DIR] [--set Section.Key=Value]... [--dev] STEP...
//   steps: terminal "TEXT" | land | run SECONDS | key KEY | ctrl KEY | move X Y Z | turn YAW | enter ID | exit ID |
//          use "TEXT" | hit | breaker on|off | leave | day-end | state
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using LethalFazbear;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    static int Main(string[] args)
    {
        string root = Path.GetFullPath("host-run/BepInEx");
        var settings = new List<string>();
        bool dev = false;
        int i = 0;
        for (; i < args.Length && args[i].StartsWith("--"); i++)
        {
            if (args[i] == "--root") root = Path.GetFullPath(args[++i]);
            else if (args[i] == "--set") settings.Add(args[++i]);
            else if (args[i] == "--dev") dev = true;
            else { Console.Error.WriteLine("unknown option " + args[i]); return 2; }
        }

        // The loader's part: the BepInEx folders, the user's settings in the plug-in's .cfg, then the plug-in.
        Paths.StubSetRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.CachePath);
        Application.persistentDataPath = Path.Combine(root, "..", "save");
        WriteSettings(Path.Combine(Paths.ConfigPath, LethalFazbear.Plugin.Guid + ".cfg"), settings);
        string devFile = Path.Combine(Paths.ConfigPath, "lethalfazbear.dev");
        if (dev) File.WriteAllText(devFile, "");
        Chainloader.StubLoadFolder(Paths.PluginPath);
        Chainloader.StubLoad(typeof(LethalFazbear.Plugin).Assembly);

        // The game's part.
        GameBoot.Boot();

        for (; i < args.Length; i++)
        {
            string step = args[i];
            Console.WriteLine("> " + string.Join(" ", args.Skip(i).Take(1 + ArgCount(step))));
            switch (step)
            {
                case "terminal": Console.WriteLine(GameBoot.TerminalInput(args[++i]).Trim()); break;
                case "land": Console.WriteLine(GameBoot.Land() ? "landed" : "did not land"); break;
                case "run": StubEngine.Run(Num(args[++i])); break;
                case "key": Keyboard.current.StubTap(ParseKey(args[++i])); StubEngine.Step(); break;
                case "ctrl": Keyboard.current.StubTap(Key.LeftCtrl, ParseKey(args[++i])); StubEngine.Step(); break;
                case "move": Move(new Vector3(Num(args[++i]), Num(args[++i]), Num(args[++i]))); break;
                case "enter": Console.WriteLine(GameBoot.UseEntrance(int.Parse(args[++i]), true) ? "inside" : "no such entrance"); StubEngine.Step(); break;
                case "exit": Console.WriteLine(GameBoot.UseEntrance(int.Parse(args[++i]), false) ? "outside" : "no such entrance"); StubEngine.Step(); break;
                case "use": Use(args[++i]); break;
                case "hit": Hit(); break;
                case "breaker": UnityEngine.Object.FindObjectOfType<BreakerBox>()?.SwitchBreaker(args[++i] == "on"); StubEngine.Step(); break;
                case "turn": GameBoot.Player.transform.rotation = Quaternion.Euler(0f, Num(args[++i]), 0f); StubEngine.Step(); break;
                case "leave": GameBoot.Leave(); break;
                case "day-end": GameBoot.EndDay(); break;
                case "state": Summary(); break;
                default: Console.Error.WriteLine("unknown step " + step); return 2;
            }
        }
        if (args.Length == 0 || args[args.Length - 1] != "state") Summary();
        foreach (var e in StubEngine.LoggedExceptions) Console.WriteLine("exception: " + e.GetType().Name + ": " + e.Message);
        return 0;
    }

    static int ArgCount(string step) => step == "move" ? 3 : step == "leave" || step == "day-end" || step == "state" || step == "land" || step == "hit" ? 0 : 1;

    // The player hits the nearest animatronic with a shovel.
    static void Hit()
    {
        Vector3 at = GameBoot.Player.transform.position;
        var ai = UnityEngine.Object.FindObjectsOfType<AnimatronicAI>().OrderBy(a => Vector3.Distance(a.transform.position, at)).FirstOrDefault();
        Console.WriteLine(ai == null ? "nothing to hit" : "hit " + ai.character);
        ai?.HitEnemy(1, GameBoot.Player, true);
        StubEngine.Step();
    }

    // The player walks there.
    static void Move(Vector3 to)
    {
        GameBoot.Player.transform.position = to;
        StubEngine.Step();
    }

    // The player uses the nearest interactable whose prompt contains the text.
    static void Use(string text)
    {
        Vector3 at = GameBoot.Player.transform.position;
        var trigger = UnityEngine.Object.FindObjectsOfType<InteractTrigger>()
            .Where(t => t.hoverTip.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(t => Vector3.Distance(t.transform.position, at)).FirstOrDefault();
        Console.WriteLine(trigger == null ? "nothing to use" : "used \"" + trigger.hoverTip + "\" at " + trigger.transform.position);
        trigger?.Interact(GameBoot.Player.transform);
        StubEngine.Step();
    }

    static float Num(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    static Key ParseKey(string name) => (Key)Enum.Parse(typeof(Key), name, true);

    // Section.Key=Value lines go into the plug-in's .cfg as the user would write them.
    static void WriteSettings(string cfg, List<string> settings)
    {
        if (settings.Count == 0) return;
        var lines = File.Exists(cfg) ? File.ReadAllLines(cfg).ToList() : new List<string>();
        foreach (string s in settings)
        {
            int dot = s.IndexOf('.'), eq = s.IndexOf('=');
            string section = s.Substring(0, dot), key = s.Substring(dot + 1, eq - dot - 1).Trim(), value = s.Substring(eq + 1);
            int at = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            if (at < 0) { lines.Add(""); lines.Add("[" + section + "]"); at = lines.Count - 1; }
            int end = lines.FindIndex(at + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = lines.Count;
            int old = lines.FindIndex(at + 1, end - at - 1, l => l.Split('=')[0].Trim() == key);
            if (old >= 0) lines[old] = key + " = " + value; else lines.Insert(end, key + " = " + value);
        }
        File.WriteAllLines(cfg, lines);
    }

    static void Summary()
    {
        var sor = StartOfRound.Instance;
        Console.WriteLine("== state");
        Console.WriteLine("moon: " + (sor?.currentLevel != null ? sor.currentLevel.PlanetName : "-") + (sor != null && sor.inShipPhase ? " (in orbit)" : " (landed)"));
        Console.WriteLine("Fazbear registered: " + (FazbearMoon.Level != null ? FazbearMoon.Level.PlanetName + ", route price " + Plugin.MoonPrice.Value : "no"));
        if (GameBoot.Player != null)
            Console.WriteLine("player: " + GameBoot.Player.transform.position + (GameBoot.Player.isPlayerDead ? ", dead" : ", alive")
                + (GameBoot.Player.isInsideFactory ? ", inside" : "") + (Jumpscare.Active ? ", jumpscare" : "")
                + (GameObject.Find("Fazbear ItsMe")?.activeSelf == true ? ", IT'S ME" : ""));
        Console.WriteLine("pizzeria: " + (PizzeriaBuilder.Current != null ? (PizzeriaBuilder.Current.FromMap ? "built from the map" : "built in") : "not built")
            + ", map mode " + FazNet.HostMapMode);
        foreach (var ai in UnityEngine.Object.FindObjectsOfType<AnimatronicAI>())
            Console.WriteLine("enemy: " + ai.character + " state " + ai.currentBehaviourStateIndex
                + (ai.currentBehaviourState != null ? " (" + ai.currentBehaviourState.name + ")" : "") + " at " + ai.transform.position);
        foreach (var d in UnityEngine.Object.FindObjectsOfType<OfficeDoor>())
            Console.WriteLine("door " + d.index + ": " + (d.Closed ? "closed" : "open"));
        if (sor != null)
            foreach (var level in sor.levels)
            {
                var ours = level.Enemies.Where(e => Registry.AllTypes.Contains(e.enemyType)).Select(e => e.enemyType.enemyName + " " + e.rarity).ToList();
                if (ours.Count > 0) Console.WriteLine(level.PlanetName + " enemies: " + string.Join(", ", ours));
            }
        if (FrightInterior.Current?.Root != null)
        {
            var lights = FrightInterior.Current.Root.GetComponentsInChildren<Light>(true);
            Console.WriteLine("fright: " + lights.Count(l => l.isActiveAndEnabled) + " of " + lights.Length + " lights on");
        }
        var played = AudioSource.StubPlayed.Select(p => p.clip).Distinct().ToList();
        if (played.Count > 0) Console.WriteLine("sounds played: " + string.Join(", ", played.Take(16)) + (played.Count > 16 ? ", ..." : ""));
        // LethalLevelLoader, when its assembly was in the plugins folder: is the moon in its level list?
        var lll = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LethalLevelLoader");
        var content = lll?.GetType("LethalLevelLoader.PatchedContent");
        if (content != null)
        {
            var dict = (System.Collections.IDictionary)content.GetProperty("ExtendedLevelDictionary").GetValue(null);
            Console.WriteLine("LethalLevelLoader: " + dict.Count + " levels, 87-Fazbear " + (FazbearMoon.Level != null && dict.Contains(FazbearMoon.Level) ? "listed" : "not listed"));
        }
        var tod = TimeOfDay.Instance;
        if (tod != null)
            Console.WriteLine("clock: " + (HUDManager.Instance?.clockNumber != null ? HUDManager.Instance.clockNumber.text : "-")
                + ", days until deadline " + tod.daysUntilDeadline + ", night " + FiveNights.Current + " of " + FiveNights.Count);
    }
}
