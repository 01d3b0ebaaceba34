using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalFazbear;

/// <summary>
/// 87-Fazbear: a copy of 41-Experimentation with its own name, description, risk level and scrap
/// budget, put on the terminal under 'route', 'info' and 'moons'. With Plugin.VanillaThreats off it has
/// no weather, outside or daytime enemies and no indoor hazards; with it on, the vanilla inside
/// enemies stay at a third of their rarity. The route price comes from Plugin.MoonPrice.
/// </summary>
internal static class FazbearMoon
{
    public static SelectableLevel Level;

    public const string Word = "fazbear";
    private const string Display = "87-Fazbear";
    private const string Description =
        "POPULATION: None. Closed since 1993.\n" +
        "CONDITIONS: Perpetual night. A family pizzeria stands alone in an empty parking lot. Its maintenance shaft, behind Parts & Service, runs deep underground.\n" +
        "FAUNA: Four animatronic entertainers, left in free-roaming mode after hours. Do not stare at the yellow one.";

    /// <summary>Adds the level to the game's level list. The list is an array, so we make a new one with the level at the end.</summary>
    public static void Register(StartOfRound sor)
    {
        if (sor == null || sor.levels == null) return;
        // Already in this level list: only the levelID is refreshed from its index, so repeated
        // calls never add it twice.
        if (Level != null && sor.levels.Contains(Level)) { Level.levelID = System.Array.IndexOf(sor.levels, Level); return; }

        // Falls back to the first level if 41-Experimentation is not found in the list.
        SelectableLevel src = sor.levels.FirstOrDefault(l => l != null && l.sceneName == "Level1Experimentation") ?? sor.levels[0];
        if (Level == null)
        {
            // The settings are built only once; a later list (for example a new StartOfRound) gets
            // the same object appended with a new levelID.
            Level = Object.Instantiate(src);
            Level.name = "FazbearLevel";
            Level.PlanetName = Display.Replace('-', ' ');
            Level.LevelDescription = Description;
            Level.riskLevel = "A";
            Level.videoReel = null;             // no video feed
            bool vanillaThreats = Plugin.VanillaThreats.Value;
            if (!vanillaThreats)
            {
                Level.randomWeathers = new RandomWeatherWithVariables[0];   // no weather
                Level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
                Level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
                Level.maxOutsideEnemyPowerCount = 0;
                Level.maxDaytimeEnemyPowerCount = 0;
                Level.indoorMapHazards = new IndoorMapHazard[0];             // no indoor hazards
            }
            Level.overrideWeather = false;
            Level.currentWeather = LevelWeatherType.None;
            Level.spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
            Level.canSpawnMold = false;
            Level.minScrap = Plugin.MoonMinScrap.Value;                     // configurable scrap budget
            // Keeps maxScrap at least one above minScrap, so a config with max <= min still gives
            // a valid range.
            Level.maxScrap = Mathf.Max(Plugin.MoonMinScrap.Value + 1, Plugin.MoonMaxScrap.Value);
            Level.timeToArrive = 4f;
            Level.planetHasTime = true;
            Level.spawnEnemiesAndScrap = true;

            // With vanilla threats on, the vanilla inside enemies stay (not our own types) at a third of
            // their rarity. Otherwise the list is empty and the power budget is zero.
            List<SpawnableEnemyWithRarity> vanilla = vanillaThreats
                ? Level.Enemies.Where(e => e?.enemyType != null && !Registry.AllTypes.Contains(e.enemyType)).ToList()
                : new List<SpawnableEnemyWithRarity>();
            // Integer thirds with a floor of 1: rarity 10 becomes 3, and rarity 2 becomes 1, not
            // 0.
            foreach (var e in vanilla) e.rarity = Mathf.Max(1, e.rarity / 3);
            Level.Enemies = vanilla;
            if (vanilla.Count == 0) Level.maxEnemyPowerCount = 0;
        }
        // levelID must equal the level's index in sor.levels, which is the old length once the
        // level is appended.
        Level.levelID = sor.levels.Length;
        sor.levels = sor.levels.Concat(new[] { Level }).ToArray();
        Plugin.Log.LogInfo($"Registered {Display} as level #{Level.levelID}.");
    }

    /// <summary>Puts it on the terminal: a 'fazbear' keyword under route, an info screen, and a line in the moons list.</summary>
    public static void AddToTerminal(Terminal terminal)
    {
        try
        {
            Register(Object.FindObjectOfType<StartOfRound>());
            if (Level == null) return;
            TerminalNodesList nodes = terminal.terminalNodes;
            var all = nodes.allKeywords.ToList();
            TerminalKeyword routeVerb = all.FirstOrDefault(k => k.word == "route");
            TerminalKeyword infoVerb = all.FirstOrDefault(k => k.word == "info");
            TerminalKeyword moonsVerb = all.FirstOrDefault(k => k.word == "moons");
            if (routeVerb == null) { Plugin.Log.LogWarning("No 'route' keyword in the terminal?"); return; }

            // Arrays are reassigned rather than mutated, so the Contains checks keep repeated
            // calls from adding duplicates.
            if (!terminal.moonsCatalogueList.Contains(Level))
                terminal.moonsCatalogueList = terminal.moonsCatalogueList.Concat(new[] { Level }).ToArray();

            TerminalKeyword kw = all.FirstOrDefault(k => k.word == Word);
            if (kw == null)
            {
                kw = ScriptableObject.CreateInstance<TerminalKeyword>();
                kw.name = "Fazbear";
                kw.word = Word;
                kw.isVerb = false;
                kw.defaultVerb = routeVerb;
                nodes.allKeywords = all.Concat(new[] { kw }).ToArray();
            }

            // Our route result is copied from 41-Experimentation's.
            CompatibleNoun experimentationNoun = routeVerb.compatibleNouns.FirstOrDefault(n => n.noun != null && n.noun.word == "experimentation");
            CompatibleNoun known = routeVerb.compatibleNouns.FirstOrDefault(n => n.noun == kw);

            int price = Mathf.Max(0, Plugin.MoonPrice.Value);

            // A route entry is created only when none exists for our keyword and Experimentation's
            // route is there to copy; otherwise nothing is added.
            if (known == null && experimentationNoun != null)
            {
                // Deep-copy the route result and its confirm results: ours must not touch the vanilla ones.
                TerminalNode result = Object.Instantiate(experimentationNoun.result);
                result.name = "FazbearRoute";
                result.displayText = Rename(result.displayText);
                result.itemCost = price;
                result.displayPlanetInfo = Level.levelID;
                var options = new List<CompatibleNoun>();
                foreach (CompatibleNoun o in result.terminalOptions)
                {
                    TerminalNode cr = o.result;
                    // Only options that actually reroute (buyRerouteToMoon >= 0) are cloned and
                    // retargeted; others, such as a deny option, keep their original node.
                    if (cr != null && cr.buyRerouteToMoon >= 0)
                    {
                        cr = Object.Instantiate(cr);
                        cr.name = "FazbearRouteConfirm";
                        cr.displayText = Rename(cr.displayText);
                        cr.buyRerouteToMoon = Level.levelID;
                        cr.itemCost = price;
                    }
                    options.Add(new CompatibleNoun(o.noun, cr));
                }
                result.terminalOptions = options.ToArray();
                routeVerb.compatibleNouns = routeVerb.compatibleNouns.Concat(new[] { new CompatibleNoun(kw, result) }).ToArray();
            }
            else if (known != null)
            {
                // Already added: keep the level id and price up to date.
                known.result.displayPlanetInfo = Level.levelID;
                known.result.itemCost = price;
                foreach (CompatibleNoun o in known.result.terminalOptions)
                    if (o.result != null && o.result.buyRerouteToMoon >= 0) { o.result.buyRerouteToMoon = Level.levelID; o.result.itemCost = price; }
            }

            if (infoVerb != null && !infoVerb.compatibleNouns.Any(n => n.noun == kw))
            {
                TerminalNode info = ScriptableObject.CreateInstance<TerminalNode>();
                info.name = "FazbearInfo";
                info.clearPreviousText = true;
                info.maxCharactersToType = 35;
                info.displayText = Display.ToUpperInvariant() + "\n----------------------\n\n" +
                                   Description + "\n\n";
                infoVerb.compatibleNouns = infoVerb.compatibleNouns.Concat(new[] { new CompatibleNoun(kw, info) }).ToArray();
            }

            // Checking for "Fazbear" in the text keeps the moons line from being inserted twice.
            if (moonsVerb != null && moonsVerb.specialKeywordResult != null && !moonsVerb.specialKeywordResult.displayText.Contains("Fazbear"))
            {
                string moonsText = moonsVerb.specialKeywordResult.displayText;
                // Inserts after the end of the line holding the last "[planetTime]", so our entry
                // lands below the last moon; without that marker it goes at the end with no time.
                int last = moonsText.LastIndexOf("[planetTime]");
                if (last >= 0)
                {
                    int lineEnd = moonsText.IndexOf('\n', last);
                    if (lineEnd < 0) lineEnd = moonsText.Length;
                    moonsText = moonsText.Insert(lineEnd, "\n* Fazbear [planetTime]");
                }
                else
                    moonsText = moonsText + "\n* Fazbear\n";
                moonsVerb.specialKeywordResult.displayText = moonsText;
            }

            TerminalNode routeResult = routeVerb.compatibleNouns.FirstOrDefault(n => n.noun == kw)?.result;
            TerminalNode confirmResult = routeResult?.terminalOptions?.FirstOrDefault(o => o.result != null && o.result.buyRerouteToMoon >= 0)?.result;
            TerminalNode infoResult = infoVerb?.compatibleNouns.FirstOrDefault(n => n.noun == kw)?.result;
            LllCompat.Register(Level, routeResult, confirmResult, infoResult);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Couldn't add 87-Fazbear to the terminal: " + e);
        }
    }

    /// <summary>The base screen said "41 Experimentation"; our destination and its confirm prompt say Fazbear.</summary>
    private static string Rename(string s)
    {
        // The longer forms are replaced first, so "41-" or "41 " is not left in front of the new
        // name.
        return s.Replace("41-Experimentation", Display).Replace("41 Experimentation", Display)
                .Replace("Experimentation", Display);
    }
}
