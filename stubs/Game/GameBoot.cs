// Stand-in for the game's scenes and start-up (what the game's scene assets and its boot do): the menu's network
// objects, the ship scene (round, terminal with the vanilla moons, clock, HUD, the local player), the vanilla
// prefabs (doors, scrap, hazards, enemies, the facility's tiles and entrances) and the contents of a level scene
// when it loads. Entry points for the example host and tests: Boot, Land, Leave, EndDay, TerminalInput.
using System.Collections.Generic;
using DunGen;
using DunGen.Adapters;
using GameNetcodeStuff;
using TMPro;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public static class GameBoot
{
    public const string ShipSceneName = "SampleSceneRelay";

    public static GameNetworkManager GameNetwork { get; private set; }
    public static NetworkManager Network { get; private set; }
    public static StartOfRound Round { get; private set; }
    public static RoundManager Rounds { get; private set; }
    public static TimeOfDay Clock { get; private set; }
    public static HUDManager Hud { get; private set; }
    public static Terminal Terminal { get; private set; }
    public static PlayerControllerB Player { get; private set; }

    // The game's vanilla prefabs (assets: in no scene, never awake), by name.
    public static readonly Dictionary<string, GameObject> Prefab = new Dictionary<string, GameObject>();
    public static readonly List<EnemyType> VanillaEnemies = new List<EnemyType>();
    public static readonly Dictionary<string, ItemGroup> Groups = new Dictionary<string, ItemGroup>();
    public static DungeonFlow Facility { get; private set; }

    public static readonly string[] GameTags =
    {
        "Player", "Enemy", "AINode", "OutsideAINode", "MapPropsContainer", "InteractTrigger", "Concrete",
        "PhysicsProp", "Grass", "Gravel", "Wood", "Catwalk", "Aluminum", "Rock", "Snow", "Carpet", "Puddle"
    };

    /// <summary>
    /// Only six of the game's moons, each with its vanilla terminal word, route cost and risk
    /// grade; the game's catalogue holds further moons, such as Offense, Rend and Dine, that cannot
    /// be routed to here.
    /// </summary>
    static readonly (string planet, string scene, string word, int cost, string risk)[] Moons =
    {
        ("41 Experimentation", "Level1Experimentation", "experimentation", 0, "B"),
        ("220 Assurance", "Level2Assurance", "assurance", 0, "D"),
        ("56 Vow", "Level3Vow", "vow", 0, "C"),
        ("71 Gordion", "CompanyBuilding", "company", 0, "Safe"),
        ("61 March", "Level4March", "march", 0, "B"),
        ("8 Titan", "Level8Titan", "titan", 700, "S+"),
    };

    // The game's start-up, then the ship: the network objects (GameNetworkManager.Start on the first frame), the
    // pre-init scene (launch mode), the init scene and the main menu, where the player hosts on the given save once
    // nothing runs on the menu any more (unless something hosted first); the ship scene then loads with its objects
    // woken in the game's order (StartOfRound, RoundManager, TimeOfDay, HUDManager, Terminal, player), their Start
    // run in that frame.
    public static void Boot(string saveFileName = "LCSaveFile1")
    {
        foreach (string t in GameTags) StubEngine.Tags.Add(t);
        SceneManager.sceneLoaded -= BuildLevelScene;
        SceneManager.sceneLoaded += BuildLevelScene;
        SceneManager.sceneLoaded -= BuildStartScene;
        SceneManager.sceneLoaded += BuildStartScene;

        MakePrefabs();

        var netGo = new GameObject("NetworkManager");
        Object.DontDestroyOnLoad(netGo);
        netGo.SetActive(false);
        Network = netGo.AddComponent<NetworkManager>();
        // Only these six prefabs are registered with the network manager, whereas the game's
        // network prefab list also holds every enemy, item and map object it spawns.
        foreach (string name in new[] { "FancyDoorMapModel", "SteelDoorMapModel", "Landmine", "BreakerBox", "EntranceTeleportA", "EntranceTeleportB" })
            Network.AddNetworkPrefab(Prefab[name]);
        GameNetwork = netGo.AddComponent<GameNetworkManager>();
        netGo.SetActive(true);
        SceneManager.StubLoadScene(PreInitSceneName, LoadSceneMode.Single);

        MenuManager menu = null;
        StubEngine.RunUntil(() => (menu = MainMenu()) != null || GameNetwork.isHostingGame, 10f);
        StubEngine.RunUntil(() => GameNetwork.isHostingGame || menu == null || menu.StubCoroutineCount == 0, 10f);
        if (!GameNetwork.isHostingGame) HostFromMenu(saveFileName);
        StubEngine.RunUntil(() => Round != null, 1f);
    }

    public const string PreInitSceneName = "InitSceneLaunchOptions";

    static MenuManager MainMenu()
    {
        foreach (MenuManager m in Object.FindObjectsOfType<MenuManager>())
            if (!m.isInitScene) return m;
        return null;
    }

    // The player clicks "host" on the main menu with this save file: the ship scene loads on the next frame.
    public static void HostFromMenu(string saveFileName = "LCSaveFile1")
    {
        GameNetwork.currentSaveFileName = saveFileName;
        GameNetwork.StartHost();
    }

    // The start-up scenes' contents: the launch-mode screen, the init scenes' and the main menu's menu, the ship.
    static void BuildStartScene(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == PreInitSceneName) new GameObject("LaunchOptions").AddComponent<PreInitSceneScript>();
        else if (scene.name == "InitScene" || scene.name == "InitSceneLANMode" || scene.name == "MainMenu")
            new GameObject("MenuManager").AddComponent<MenuManager>().isInitScene = scene.name != "MainMenu";
        else if (scene.name == ShipSceneName) BuildShipScene();
    }

    // Pulls the lever on the routed moon and runs frames until the ship has landed.
    public static bool Land(int maxFrames = 600)
    {
        if (Round == null || !Round.inShipPhase) return false;
        Round.StartGame();
        for (int i = 0; i < maxFrames && !Round.shipHasLanded; i++) StubEngine.Step();
        return Round.shipHasLanded;
    }

    // The ship takes off: the round ends, the level scene unloads, a day passes and the game is saved.
    public static void Leave()
    {
        if (Round == null) return;
        Round.ShipLeave();
        StubEngine.Step();
    }

    // A day runs out: on a moon the clock reaches its end and the ship leaves; in orbit a day simply passes.
    public static void EndDay()
    {
        if (Round == null) return;
        if (Round.shipHasLanded && Clock != null)
        {
            Clock.currentDayTimeStarted = true;
            Clock.currentDayTime = Clock.totalTime;
            Clock.MoveGlobalTime();
        }
        else
        {
            Round.PassTimeToNextDay();
            GameNetwork.SaveGame();
        }
        StubEngine.Step();
    }

    // Types a line on the ship's terminal and presses enter; returns what the screen shows.
    public static string TerminalInput(string sentence)
    {
        if (Terminal == null) return "";
        Terminal.inputText = sentence ?? "";
        Terminal.OnSubmit();
        return Terminal.currentText;
    }

    // The local player walks through the entrance with this id on the given side.
    public static bool UseEntrance(int entranceId, bool fromOutside)
    {
        foreach (EntranceTeleport e in Object.FindObjectsOfType<EntranceTeleport>())
            if (e.entranceId == entranceId && e.isEntranceToBuilding == fromOutside && e.FindExitPoint())
            {
                e.TeleportPlayer();
                return true;
            }
        return false;
    }

    // ------------------------------------------------------------------ ship scene

    static void BuildShipScene()
    {
        var levels = new List<SelectableLevel>();
        for (int i = 0; i < Moons.Length; i++) levels.Add(MakeLevel(i));

        var systems = new GameObject("Systems");
        systems.SetActive(false);

        var ship = new GameObject("HangarShip");
        ship.transform.SetParent(systems.transform, false);
        var hull = new GameObject("ShipInside");
        hull.transform.SetParent(ship.transform, false);
        var hullBox = hull.AddComponent<BoxCollider>();
        hullBox.center = new Vector3(0f, 1.5f, 0f);
        hullBox.size = new Vector3(12f, 3f, 24f);
        var landing = new GameObject("ShipLandingPosition");
        landing.transform.SetParent(systems.transform, false);

        var env = new GameObject("Environment");
        var props = new GameObject("SpaceProps");
        props.transform.SetParent(env.transform, false);
        new GameObject("Planets").transform.SetParent(props.transform, false);

        var roundGo = new GameObject("StartOfRound");
        roundGo.transform.SetParent(systems.transform, false);
        roundGo.AddComponent<NetworkObject>();
        Round = roundGo.AddComponent<StartOfRound>();
        Round.levels = levels.ToArray();
        Round.shipLandingPosition = landing.transform;
        Round.elevatorTransform = ship.transform;
        Round.shipInnerRoomBounds = hullBox;
        Round.allItemsList = MakeItems();

        var rmGo = new GameObject("RoundManager");
        rmGo.transform.SetParent(systems.transform, false);
        rmGo.AddComponent<NetworkObject>();
        Rounds = rmGo.AddComponent<RoundManager>();

        var todGo = new GameObject("TimeOfDay");
        todGo.transform.SetParent(systems.transform, false);
        todGo.AddComponent<NetworkObject>();
        Clock = todGo.AddComponent<TimeOfDay>();
        var sun = new GameObject("SunDirect");
        sun.transform.SetParent(todGo.transform, false);
        Clock.sunDirect = sun.AddComponent<Light>();
        var sunIndirect = new GameObject("SunIndirect");
        sunIndirect.transform.SetParent(todGo.transform, false);
        Clock.sunIndirect = sunIndirect.AddComponent<Light>();

        var hudGo = new GameObject("HUDManager");
        hudGo.transform.SetParent(systems.transform, false);
        hudGo.AddComponent<NetworkObject>();
        Hud = hudGo.AddComponent<HUDManager>();
        var clockText = new GameObject("ClockNumber");
        clockText.transform.SetParent(hudGo.transform, false);
        Hud.clockNumber = clockText.AddComponent<TextMeshProUGUI>();

        var termGo = new GameObject("Terminal");
        termGo.transform.SetParent(ship.transform, false);
        Terminal = termGo.AddComponent<Terminal>();
        BuildTerminal(Terminal, Round.levels);

        var playerGo = new GameObject("Player");
        playerGo.tag = "Player";
        playerGo.layer = 3;
        playerGo.transform.SetParent(systems.transform, false);
        playerGo.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        playerGo.AddComponent<NetworkObject>();
        Player = playerGo.AddComponent<PlayerControllerB>();
        Player.thisController = playerGo.AddComponent<CharacterController>();
        Player.thisController.center = new Vector3(0f, 1f, 0f);   // the game's capsule stands on the player's origin
        var eye = new GameObject("MainCamera");
        eye.transform.SetParent(playerGo.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Player.gameplayCamera = eye.AddComponent<Camera>();
        Player.playerEye = eye.transform;
        Round.allPlayerScripts = new[] { Player };
        Round.allPlayerObjects = new[] { playerGo };
        Round.localPlayerController = Player;
        GameNetwork.localPlayerController = Player;

        systems.SetActive(true);
        playerGo.transform.SetParent(null, true);
        foreach (NetworkObject no in new[] { roundGo.GetComponent<NetworkObject>(), rmGo.GetComponent<NetworkObject>(),
                     todGo.GetComponent<NetworkObject>(), hudGo.GetComponent<NetworkObject>(), playerGo.GetComponent<NetworkObject>() })
            if (!no.IsSpawned) no.Spawn();
    }

    static SelectableLevel MakeLevel(int id)
    {
        var m = Moons[id];
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = m.scene.Replace("Level", "") + "Level";
        level.levelID = id;
        level.PlanetName = m.planet;
        level.sceneName = m.scene;
        level.riskLevel = m.risk;
        // Every moon shares this one description, whereas each of the game's moons has its own
        // population, conditions and fauna text, which the info nodes built in BuildTerminal show.
        level.LevelDescription = "POPULATION: Abandoned\nCONDITIONS: Stand-in moon.\nFAUNA: Unknown.";
        level.planetHasTime = m.scene != "CompanyBuilding";
        level.spawnEnemiesAndScrap = m.scene != "CompanyBuilding";
        // Every moon gets the same two possible weathers with the Foggy values set here, whereas
        // in the game each moon has its own weather list and values.
        level.randomWeathers = new[]
        {
            new RandomWeatherWithVariables { weatherType = LevelWeatherType.Rainy },
            new RandomWeatherWithVariables { weatherType = LevelWeatherType.Foggy, weatherVariable = 5, weatherVariable2 = 15 },
        };
        if (level.spawnEnemiesAndScrap)
        {
            level.Enemies = new List<SpawnableEnemyWithRarity>();
            // Inside enemies are just the two types built in MakePrefabs, at rarity 50 for the
            // Hoarding bug and 10 otherwise, and the outside and daytime lists stay empty; the
            // game's moons each spawn many more kinds, outside ones included.
            foreach (EnemyType t in VanillaEnemies)
                level.Enemies.Add(new SpawnableEnemyWithRarity(t, t.enemyName == "Hoarding bug" ? 50 : 10));
            level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
            level.DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
            level.indoorMapHazards = new[]
            {
                new IndoorMapHazard { prefabToSpawn = Prefab["Landmine"], numberToSpawn = AnimationCurve.Constant(0f, 1f, 2f) }
            };
            var tree = ScriptableObject.CreateInstance<SpawnableOutsideObject>();
            tree.name = "TreeBreakable";
            level.spawnableOutsideObjects = new[]
            {
                new SpawnableOutsideObjectWithRarity { spawnableObject = tree, randomAmount = AnimationCurve.Constant(0f, 1f, 3f) }
            };
        }
        return level;
    }

    /// <summary>
    /// Four items take the place of the game's full list of scrap and store tools; the Flashlight,
    /// at index 3, is the only non-scrap entry and has value 0 and no spawn group.
    /// </summary>
    static AllItemsList MakeItems()
    {
        var all = ScriptableObject.CreateInstance<AllItemsList>();
        ItemGroup general = Groups["GeneralItemClass"], small = Groups["SmallItems"], tabletop = Groups["TabletopItems"];
        all.itemsList.Add(Item("Large axle", "LargeAxle", 36, 56, general));
        all.itemsList.Add(Item("Cash register", "CashRegister", 80, 160, general));
        all.itemsList.Add(Item("Airhorn", "Airhorn", 52, 72, small, tabletop));
        all.itemsList.Add(Item("Flashlight", "Flashlight", 0, 0));
        all.itemsList[3].isScrap = false;
        return all;

        Item Item(string itemName, string prefab, int min, int max, params ItemGroup[] groups)
        {
            var i = ScriptableObject.CreateInstance<Item>();
            i.name = prefab;
            i.itemName = itemName;
            i.minValue = min;
            i.maxValue = max;
            i.spawnPositionTypes = new List<ItemGroup>(groups);
            i.spawnPrefab = NetPrefab(prefab);
            return i;
        }
    }

    // The vanilla terminal: moons list, route/info verbs with a node per moon (route asks to confirm or deny).
    static void BuildTerminal(Terminal terminal, SelectableLevel[] levels)
    {
        var keywords = new List<TerminalKeyword>();
        TerminalKeyword Word(string w, bool verb = false)
        {
            var k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.name = char.ToUpperInvariant(w[0]) + w.Substring(1);
            k.word = w;
            k.isVerb = verb;
            keywords.Add(k);
            return k;
        }
        TerminalNode Node(string name, string text, bool clear = true)
        {
            var n = ScriptableObject.CreateInstance<TerminalNode>();
            n.name = name;
            n.displayText = text;
            n.clearPreviousText = clear;
            return n;
        }

        TerminalKeyword route = Word("route", true);
        TerminalKeyword info = Word("info", true);
        TerminalKeyword moons = Word("moons");
        TerminalKeyword confirm = Word("confirm");
        TerminalKeyword deny = Word("deny");
        TerminalNode cancel = Node("CancelRoute", "You have cancelled the order.\n\n");

        var list = "Welcome to the exomoons catalogue.\nTo route the autopilot to a moon, use the word ROUTE.\n" +
                   "To learn about any moon, use the word INFO.\n____________________________\n\n" +
                   "* The Company Building   //   Buying at [companyBuyingPercent].\n\n";
        var routes = new List<CompatibleNoun>();
        var infos = new List<CompatibleNoun>();
        var catalogue = new List<SelectableLevel>();
        for (int i = 0; i < Moons.Length; i++)
        {
            var m = Moons[i];
            string display = m.planet.Replace(' ', '-');
            TerminalKeyword noun = Word(m.word);
            noun.defaultVerb = route;
            TerminalNode ask = Node(m.word + "Route",
                $"The cost to route to {display} is [totalCost]. It is currently [currentPlanetTime] on this moon.\n\nPlease CONFIRM or DENY.\n\n");
            ask.itemCost = m.cost;
            ask.displayPlanetInfo = i;
            ask.overrideOptions = true;
            TerminalNode go = Node(m.word + "RouteConfirm",
                $"Routing autopilot to {display}.\nYour new balance is [playerCredits].\n\nPlease enjoy your flight.\n\n");
            go.buyRerouteToMoon = i;
            go.itemCost = m.cost;
            go.displayPlanetInfo = i;
            ask.terminalOptions = new[] { new CompatibleNoun(deny, cancel), new CompatibleNoun(confirm, go) };
            routes.Add(new CompatibleNoun(noun, ask));
            infos.Add(new CompatibleNoun(noun, Node(m.word + "Info", display.ToUpperInvariant() + "\n----------------------\n\n" + levels[i].LevelDescription + "\n\n")));
            if (m.scene == "CompanyBuilding") continue;
            catalogue.Add(levels[i]);
            list += "* " + m.planet.Substring(m.planet.IndexOf(' ') + 1) + " [planetTime]\n";
        }
        route.compatibleNouns = routes.ToArray();
        info.compatibleNouns = infos.ToArray();
        moons.specialKeywordResult = Node("MoonsCatalogue", list + "\n");

        var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        nodes.allKeywords = keywords.ToArray();
        terminal.terminalNodes = nodes;
        terminal.moonsCatalogueList = catalogue.ToArray();
        terminal.unknownWordNode = Node("ParserError1", "[There was no action supplied with the word.]\n\n");
        terminal.notEnoughCreditsNode = Node("NotEnoughCredits", "You do not have enough money to purchase this item.\n\n");
        terminal.cannotRouteWhileLandedNode = Node("CannotRoute", "The autopilot ship is already orbiting this moon!\n\n");
        nodes.specialNodes.Add(terminal.unknownWordNode);
    }

    // ------------------------------------------------------------------ prefabs

    static GameObject NetPrefab(string name, PrimitiveType? shape = null)
    {
        GameObject go = StubEngine.MakeAsset(shape.HasValue ? GameObject.CreatePrimitive(shape.Value) : new GameObject());
        go.name = name;
        go.AddComponent<NetworkObject>();
        Prefab[name] = go;
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    static void MakePrefabs()
    {
        if (Facility != null && Prefab.TryGetValue("StartRoom", out GameObject old) && old != null) return;
        Prefab.Clear();
        VanillaEnemies.Clear();

        foreach (string doorName in new[] { "FancyDoorMapModel", "SteelDoorMapModel" })
        {
            GameObject door = NetPrefab(doorName);
            var panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            panel.name = "DoorMesh";
            panel.transform.SetParent(door.transform, false);
            panel.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            panel.transform.localScale = new Vector3(1.9f, 3.2f, 0.15f);
            GameObject lockGo = Child(door, "Cube", new Vector3(0f, 1.6f, 0f));
            lockGo.layer = 9;
            DoorLock doorLock = lockGo.AddComponent<DoorLock>();
            var trigger = lockGo.AddComponent<InteractTrigger>();
            trigger.hoverTip = "Use door : [LMB]";
            trigger.onInteract.AddListener(doorLock.OpenOrCloseDoor);
            doorLock.doorTrigger = trigger;
        }

        NetPrefab("Landmine", PrimitiveType.Cylinder).transform.localScale = new Vector3(0.5f, 0.05f, 0.5f);
        Groups.Clear();
        foreach (string g in new[] { "GeneralItemClass", "SmallItems", "TabletopItems" })
        {
            var group = ScriptableObject.CreateInstance<ItemGroup>();
            group.name = g;
            group.itemSpawnTypeName = g;
            Groups[g] = group;
        }

        // Only two of the game's enemies exist here, each with a NavMeshAgent, two behaviour
        // states and plain audio and eye children; the game's enemy prefabs carry their own
        // models, animators and colliders.
        VanillaEnemies.Add(Enemy<FlowermanAI>("Flowerman", "Bracken", 3f));
        VanillaEnemies.Add(Enemy<HoarderBugAI>("HoarderBug", "Hoarding bug", 1f));

        GameObject breaker = NetPrefab("BreakerBox");
        breaker.AddComponent<BreakerBox>();
        // The facility's fire alarm sound, a blank placeholder for the game's clip (mods find it by name).
        AudioClip.Create("FireAlarm", 44100, 1, 44100, false);
        GameObject apparatus = NetPrefab("LungApparatus");
        apparatus.AddComponent<LungProp>();
        GameObject mainInside = EntrancePrefab("EntranceTeleportA", 0);
        GameObject fireInside = EntrancePrefab("EntranceTeleportB", 1);

        MakeElevator();

        // The facility flow is three tile prefabs placed 20 units apart along X, instead of the
        // graph of archetypes and tile sets a DunGen flow normally holds and picks tiles from by
        // seed.
        Facility = ScriptableObject.CreateInstance<DungeonFlow>();
        Facility.name = "Level1Flow";
        GameObject start = Tile("StartRoom", new Vector3(0f, 0f, 0f), new Vector3(20f, 1f, 20f));
        Synced(start, mainInside, new Vector3(-9f, 0f, 0f));
        Scrap(start, new Vector3(4f, 0f, 4f), "GeneralItemClass");
        Scrap(start, new Vector3(-4f, 0f, -4f), "SmallItems");
        GameObject hall = Tile("Hallway", new Vector3(20f, 0f, 0f), new Vector3(20f, 1f, 6f));
        var mapObject = Child(hall, "RandomMapObject", new Vector3(0f, 0f, 0f)).AddComponent<RandomMapObject>();
        mapObject.spawnablePrefabs.Add(Prefab["Landmine"]);
        Child(hall, "VentSpawn", new Vector3(5f, 0f, 2.5f)).AddComponent<EnemyVent>();
        Synced(hall, breaker, new Vector3(-5f, 1.2f, 2.8f));
        GameObject room = Tile("Room2", new Vector3(40f, 0f, 0f), new Vector3(20f, 1f, 20f));
        Synced(room, fireInside, new Vector3(9f, 0f, 0f));
        Synced(room, apparatus, new Vector3(0f, 0f, 8f));
        Scrap(room, new Vector3(3f, 0f, -5f), "GeneralItemClass");
        Scrap(room, new Vector3(-3f, 0f, 5f), null);
        Facility.Tiles.AddRange(new[] { start, hall, room });

        GameObject Tile(string name, Vector3 at, Vector3 size)
        {
            var tile = StubEngine.MakeAsset(new GameObject(name));
            tile.transform.localPosition = at;
            tile.AddComponent<Tile>();
            var floor = Child(tile, "Floor", new Vector3(0f, -0.5f, 0f));
            floor.layer = 8;
            floor.AddComponent<BoxCollider>().size = size;
            for (int i = 0; i < 4; i++)
            {
                var node = Child(tile, "AINode", new Vector3((i % 2 == 0 ? -0.3f : 0.3f) * size.x, 0f, (i < 2 ? -0.3f : 0.3f) * size.z));
                node.tag = "AINode";
            }
            Prefab[name] = tile;
            return tile;
        }
        void Synced(GameObject tile, GameObject prefab, Vector3 local) =>
            Child(tile, "SpawnSynced " + prefab.name, local).AddComponent<SpawnSyncedObject>().spawnPrefab = prefab;
        void Scrap(GameObject tile, Vector3 local, string group)
        {
            var spot = Child(tile, "ScrapSpawn", local).AddComponent<RandomScrapSpawn>();
            spot.itemSpawnRange = 2f;
            spot.spawnableItems = group != null ? Groups[group] : null;
        }
    }

    // The mineshaft interior's elevator, a prefab asset the game keeps loaded: car (colliders, walls), panels, sounds.
    static void MakeElevator()
    {
        GameObject root = NetPrefab("MineshaftElevator");
        var controller = root.AddComponent<MineshaftElevatorController>();
        GameObject car = Child(root, "AnimContainer", new Vector3(0f, 0f, 0f));
        GameObject cols = Child(car, "Colliders", Vector3.zero);
        void Wall(string name, Vector3 at, Vector3 size) => Child(cols, name, at).AddComponent<BoxCollider>().size = size;
        Wall("Floor", new Vector3(0f, -0.1f, 0f), new Vector3(3f, 0.2f, 3f));
        Wall("Ceiling", new Vector3(0f, 3.1f, 0f), new Vector3(3f, 0.2f, 3f));
        Wall("BackWall", new Vector3(-1.5f, 1.5f, 0f), new Vector3(0.1f, 3f, 3f));
        Wall("LeftWall", new Vector3(0f, 1.5f, -1.5f), new Vector3(3f, 3f, 0.1f));
        Wall("RightWall", new Vector3(0f, 1.5f, 1.5f), new Vector3(3f, 3f, 0.1f));
        Wall("DoorCollider", new Vector3(1.5f, 1.5f, 0f), new Vector3(0.1f, 3f, 3f));
        var walls = GameObject.CreatePrimitive(PrimitiveType.Cube);
        walls.name = "elevatorWallsMesh";
        Object.DestroyImmediate(walls.GetComponent<Collider>());
        walls.transform.SetParent(car.transform, false);
        walls.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        walls.transform.localScale = new Vector3(3f, 3f, 3f);
        Child(car, "controlBox", new Vector3(1.3f, 1.2f, 1.3f));
        controller.elevatorAudio = Child(car, "MineshaftElevatorAudio", new Vector3(0f, 2.5f, 0f)).AddComponent<AudioSource>();
        controller.elevatorJingleMusic = Child(car, "ElevatorJingle", new Vector3(0f, 2.8f, 0f)).AddComponent<AudioSource>();
        foreach (string panel in new[] { "TopElevatorPanel", "BottomElevatorPanel" })
        {
            // Both call panels share one spot beside the car, whereas in the game one sits at the
            // top of the shaft and one at the bottom.
            GameObject p = Child(root, panel, new Vector3(2f, 1.2f, 1.8f));
            Child(p, "ElevatorButtonTrigger", Vector3.zero).AddComponent<InteractTrigger>().hoverTip = "Call : [LMB]";
        }
        Child(car, "ElevatorButtonTrigger", new Vector3(1.3f, 1.2f, -1.3f)).AddComponent<InteractTrigger>().hoverTip = "Go : [LMB]";
        AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);
        controller.elevatorStartDownSFX = Clip("ElevatorStartDown");
        controller.elevatorStartUpSFX = Clip("ElevatorStartUp");
        controller.elevatorTravelSFX = Clip("ElevatorTravel");
        controller.elevatorFinishDownSFX = Clip("ElevatorFinishDown");
        controller.elevatorFinishUpSFX = Clip("ElevatorFinishUp");
        controller.elevatorJingleMusic.clip = Clip("ElevatorJingle");
    }

    static GameObject EntrancePrefab(string name, int id)
    {
        GameObject go = NetPrefab(name);
        EntranceTeleport e = go.AddComponent<EntranceTeleport>();
        e.entranceId = id;
        e.isEntranceToBuilding = false;
        e.entrancePoint = Child(go, "EntrancePoint", new Vector3(1.5f, 0f, 0f)).transform;
        return go;
    }

    static EnemyType Enemy<T>(string prefabName, string enemyName, float power) where T : EnemyAI
    {
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = prefabName;
        type.enemyName = enemyName;
        type.PowerLevel = power;
        type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        GameObject go = NetPrefab(prefabName);
        var agent = go.AddComponent<NavMeshAgent>();
        agent.speed = 5f;
        T ai = go.AddComponent<T>();
        ai.enemyType = type;
        ai.enemyBehaviourStates = new[] { new EnemyBehaviourState { name = "Roaming" }, new EnemyBehaviourState { name = "Chasing" } };
        var voice = Child(go, "CreatureVoice", new Vector3(0f, 1.5f, 0f)).AddComponent<AudioSource>();
        ai.creatureVoice = voice;
        ai.creatureSFX = Child(go, "CreatureSFX", new Vector3(0f, 1f, 0f)).AddComponent<AudioSource>();
        ai.eye = Child(go, "Eye", new Vector3(0f, 1.6f, 0.2f)).transform;
        type.enemyPrefab = go;
        return type;
    }

    // ------------------------------------------------------------------ a level scene's contents

    static void BuildLevelScene(Scene scene, LoadSceneMode mode)
    {
        if (Round == null) return;
        SelectableLevel level = null;
        foreach (SelectableLevel l in Round.levels)
            if (l != null && l.sceneName == scene.name) { level = l; break; }
        if (level == null) return;

        var roots = new List<GameObject>();
        GameObject Root(string name) { var g = new GameObject(name); roots.Add(g); return g; }

        // Every moon scene gets the same contents: a flat 400 by 400 ground, five outside AI
        // nodes, the two entrances at fixed points and, where scrap and enemies spawn, the dungeon
        // generator; the game's moons each have their own terrain, nodes and entrance spots.
        GameObject env = Root("Environment");
        var ground = Child(env, "Ground", new Vector3(0f, -0.5f, 0f));
        ground.layer = 8;
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        var nodes = Root("OutsideAINodes");
        foreach (var p in new[] { new Vector3(40f, 0f, 40f), new Vector3(-40f, 0f, 40f), new Vector3(40f, 0f, -40f), new Vector3(-40f, 0f, -40f), new Vector3(80f, 0f, 0f) })
            Child(nodes, "OutsideAINode", p).tag = "OutsideAINode";

        GameObject teleports = Root("Teleports");
        Outside(teleports, "EntranceTeleportA", 0, new Vector3(60f, 0f, 30f));
        Outside(teleports, "EntranceTeleportB", 1, new Vector3(-40f, 0f, 60f));

        GameObject container = Root("MapPropsContainer");
        container.tag = "MapPropsContainer";
        GameObject itemShip = Root("ItemShipAnimContainer");
        var shipBody = Child(itemShip, "ItemShip", new Vector3(20f, 0f, -30f));
        Child(shipBody, "ItemShipLandingPosition", Vector3.zero);

        GameObject systems = Root("Systems");
        if (level.spawnEnemiesAndScrap)
        {
            var genRoot = Child(systems, "LevelGenerationRoot", new Vector3(0f, -200f, 0f));
            genRoot.transform.SetParent(null, true);
            roots.Add(genRoot);
            var dunGo = Child(systems, "DungeonGenerator", Vector3.zero);
            dunGo.SetActive(false);
            RuntimeDungeon runtime = dunGo.AddComponent<RuntimeDungeon>();
            runtime.Root = genRoot;
            runtime.Generator.DungeonFlow = Facility;
            dunGo.AddComponent<UnityNavMeshAdapter>();
            dunGo.SetActive(true);
        }

        foreach (GameObject g in roots) SceneManager.MoveGameObjectToScene(g, scene);

        NavMeshSurface surface = env.AddComponent<NavMeshSurface>();
        surface.collectObjects = CollectObjects.Children;
        surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
        surface.BuildNavMesh();

        void Outside(GameObject parent, string name, int id, Vector3 at)
        {
            var go = Child(parent, name, at);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(2f, 3f, 1f);
            EntranceTeleport e = go.AddComponent<EntranceTeleport>();
            e.isEntranceToBuilding = true;
            e.entranceId = id;
            e.entrancePoint = Child(go, "EntrancePoint", new Vector3(0f, 0f, -1.5f)).transform;
        }
    }
}
