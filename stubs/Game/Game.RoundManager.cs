// Stand-in for the game's RoundManager (Assembly-CSharp): loads a level, generates the interior through DunGen,
// spawns the synced props, scrap, hazards and enemies (inside ones from the vents, as the hours go by), and clears
// them at the round's end. Plain bodies, game order.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using Unity.Netcode;
using UnityEngine;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public GameObject mapPropsContainer;
    public List<GameObject> spawnedSyncedObjects = new List<GameObject>();
    public List<GameObject> spawnedScrap = new List<GameObject>();
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public float currentEnemyPower;
    public bool dungeonCompletedGenerating;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public int numberOfEnemiesInScene;
    public int totalScrapValueInLevel;
    public float scrapValueMultiplier = 0.4f;
    public System.Random LevelRandom = new System.Random(0);
    public System.Random AnomalyRandom = new System.Random(0);
    public System.Random EnemySpawnRandom = new System.Random(0);

    private void Awake()
    {
        Instance = this;
    }

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        dungeonCompletedGenerating = false;
        dungeonFinishedGeneratingForAllPlayers = false;
        totalScrapValueInLevel = 0;
        LevelRandom = new System.Random(randomSeed);
        AnomalyRandom = new System.Random(randomSeed + 5);
        EnemySpawnRandom = new System.Random(randomSeed + 40);
        currentEnemyPower = 0f;
        mapPropsContainer = FindContainer();
        GenerateNewFloor();
    }

    private static GameObject FindContainer()
    {
        try
        {
            GameObject tagged = GameObject.FindGameObjectWithTag("MapPropsContainer");
            if (tagged != null) return tagged;
        }
        catch { }
        return GameObject.Find("MapPropsContainer");
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void GenerateNewFloor()
    {
        dungeonGenerator = Object.FindObjectOfType<RuntimeDungeon>();
        if (dungeonGenerator == null)
        {
            FinishGeneratingLevel();
            return;
        }
        dungeonGenerator.Generator.ShouldRandomizeSeed = false;
        dungeonGenerator.Generator.Seed = LevelRandom.Next();
        dungeonGenerator.Generator.OnGenerationStatusChanged += Generator_OnGenerationStatusChanged;
        dungeonGenerator.Generate();
    }

    private void Generator_OnGenerationStatusChanged(DungeonGenerator generator, GenerationStatus status)
    {
        if (status != GenerationStatus.Complete) return;
        generator.OnGenerationStatusChanged -= Generator_OnGenerationStatusChanged;
        FinishGeneratingLevel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private void FinishGeneratingLevel()
    {
        insideAINodes = FindTagged("AINode");
        GetOutsideAINodes();
        allEnemyVents = Object.FindObjectsOfType<EnemyVent>();
        dungeonCompletedGenerating = true;
        FinishGeneratingNewLevelClientRpc();
    }

    /// <summary>
    /// With no ClientRpc attribute this is an ordinary method, so in this stub it runs only on the
    /// instance that calls it. A Netcode client RPC, by contrast, is sent by the server and runs on
    /// every client. As a result, the synced props, the generation flags and the landing events
    /// here are set only where generation finished.
    /// </summary>
    public void FinishGeneratingNewLevelClientRpc()
    {
        SpawnSyncedProps();
        dungeonFinishedGeneratingForAllPlayers = true;
        GeneratedFloorPostProcessing();
        if (StartOfRound.Instance != null) StartOfRound.Instance.OnShipLandedMiscEvents();
    }

    public void GeneratedFloorPostProcessing()
    {
        if (!IsServer) return;
        SpawnScrapInLevel();
        SpawnMapObjects();
    }

    private static GameObject[] FindTagged(string tag)
    {
        try { return GameObject.FindGameObjectsWithTag(tag) ?? new GameObject[0]; }
        catch { return new GameObject[0]; }
    }

    public void GetOutsideAINodes(bool forceRefresh = false)
    {
        if (!forceRefresh && outsideAINodes != null && outsideAINodes.Length > 0 && outsideAINodes[0] != null) return;
        outsideAINodes = FindTagged("OutsideAINode");
    }

    public void SpawnSyncedProps()
    {
        Transform parent = mapPropsContainer != null ? mapPropsContainer.transform : null;
        foreach (SpawnSyncedObject s in Object.FindObjectsOfType<SpawnSyncedObject>())
        {
            if (s.spawnPrefab == null) continue;
            GameObject go = Object.Instantiate(s.spawnPrefab, s.transform.position, s.transform.rotation, parent);
            if (!go.activeSelf) go.SetActive(true);
            NetworkObject no = go.GetComponent<NetworkObject>();
            if (no != null && IsServer) no.Spawn(true);
            spawnedSyncedObjects.Add(go);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnScrapInLevel()
    {
        if (currentLevel == null) return;
        var items = new List<Item>();
        AllItemsList all = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList : null;
        if (all != null)
            foreach (Item i in all.itemsList)
                if (i != null && i.isScrap) items.Add(i);
        var spots = new List<RandomScrapSpawn>(Object.FindObjectsOfType<RandomScrapSpawn>());
        int count = LevelRandom.Next(currentLevel.minScrap, Mathf.Max(currentLevel.minScrap, currentLevel.maxScrap));
        if (items.Count == 0) return;
        Transform parent = mapPropsContainer != null ? mapPropsContainer.transform : null;
        for (int n = 0; n < count; n++)
        {
            Item item = items[LevelRandom.Next(items.Count)];
            List<RandomScrapSpawn> fit = spots.FindAll(s => !s.spawnUsed && (s.spawnableItems == null || item.spawnPositionTypes.Contains(s.spawnableItems)));
            if (fit.Count == 0) continue;
            RandomScrapSpawn spot = fit[LevelRandom.Next(fit.Count)];
            spot.spawnUsed = true;
            int value = (int)(LevelRandom.Next(item.minValue, item.maxValue + 1) * scrapValueMultiplier);
            totalScrapValueInLevel += value;
            if (item.spawnPrefab == null) continue;
            GameObject go = Object.Instantiate(item.spawnPrefab, spot.transform.position, Quaternion.identity, parent);
            if (!go.activeSelf) go.SetActive(true);
            NetworkObject no = go.GetComponent<NetworkObject>();
            if (no != null) no.Spawn(false);
            spawnedScrap.Add(go);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnMapObjects()
    {
        if (currentLevel == null || currentLevel.indoorMapHazards == null) return;
        RandomMapObject[] spots = Object.FindObjectsOfType<RandomMapObject>();
        Transform parent = mapPropsContainer != null ? mapPropsContainer.transform : null;
        foreach (IndoorMapHazard hazard in currentLevel.indoorMapHazards)
        {
            if (hazard == null || hazard.prefabToSpawn == null) continue;
            var fit = new List<RandomMapObject>();
            foreach (RandomMapObject r in spots)
                if (r.spawnablePrefabs != null && r.spawnablePrefabs.Contains(hazard.prefabToSpawn)) fit.Add(r);
            int count = hazard.numberToSpawn != null ? (int)hazard.numberToSpawn.Evaluate((float)AnomalyRandom.NextDouble()) : 0;
            for (int n = 0; n < count && fit.Count > 0; n++)
            {
                RandomMapObject spot = fit[AnomalyRandom.Next(fit.Count)];
                GameObject go = Object.Instantiate(hazard.prefabToSpawn, spot.transform.position,
                    Quaternion.Euler(0f, (float)AnomalyRandom.Next(0, 360), 0f), parent);
                if (!go.activeSelf) go.SetActive(true);
                NetworkObject no = go.GetComponent<NetworkObject>();
                if (no != null) no.Spawn(true);
                spawnedSyncedObjects.Add(go);
            }
        }
    }

    // The clock's hour went on (TimeOfDay): each free vent gets an inside enemy from currentLevel.Enemies, picked by
    // rarity among the types that the level's power budget and their max count still allow, to come out within the hour.
    public void AdvanceHourAndSpawnNewBatchOfEnemies()
    {
        if (!IsServer || currentLevel == null || !dungeonFinishedGeneratingForAllPlayers) return;
        TimeOfDay tod = TimeOfDay.Instance;
        foreach (EnemyVent vent in allEnemyVents)
        {
            if (vent == null || vent.occupied) continue;
            var fit = new List<SpawnableEnemyWithRarity>();
            int total = 0;
            foreach (SpawnableEnemyWithRarity e in currentLevel.Enemies)
            {
                EnemyType t = e?.enemyType;
                if (t == null || e.rarity <= 0 || currentEnemyPower + t.PowerLevel > currentLevel.maxEnemyPowerCount) continue;
                int waiting = System.Array.FindAll(allEnemyVents, v => v != null && v.occupied && v.enemyType == t).Length;
                if (t.numberSpawned + waiting >= t.MaxCount) continue;
                fit.Add(e);
                total += e.rarity;
            }
            if (total == 0) return;
            int roll = EnemySpawnRandom.Next(total);
            SpawnableEnemyWithRarity pick = fit.Find(e => (roll -= e.rarity) < 0);
            vent.enemyType = pick.enemyType;
            vent.spawnTime = tod.currentDayTime + (float)EnemySpawnRandom.NextDouble() * tod.lengthOfHours;
            vent.occupied = true;
            currentEnemyPower += pick.enemyType.PowerLevel;
        }
    }

    // A vent's enemy comes out once the clock reaches its spawn time.
    private void Update()
    {
        if (!IsServer || TimeOfDay.Instance == null) return;
        foreach (EnemyVent vent in allEnemyVents)
            if (vent != null && vent.occupied && TimeOfDay.Instance.currentDayTime >= vent.spawnTime) SpawnEnemyFromVent(vent);
    }

    public void SpawnEnemyFromVent(EnemyVent vent)
    {
        vent.occupied = false;
        Vector3 at = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
        SpawnEnemyGameObject(at, vent.transform.eulerAngles.y, -1, vent.enemyType);
    }

    // enemyNumber: an index into currentLevel.Enemies (-1 a random one, -2 daytime, -3 outside) unless enemyType is given.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!IsServer) return default;
        if (enemyType == null && currentLevel != null)
        {
            List<SpawnableEnemyWithRarity> list = enemyNumber == -2 ? currentLevel.DaytimeEnemies
                : enemyNumber == -3 ? currentLevel.OutsideEnemies : currentLevel.Enemies;
            if (list == null || list.Count == 0) return default;
            int index = enemyNumber < 0 ? Random.Range(0, list.Count) : enemyNumber;
            if (index >= list.Count) return default;
            enemyType = list[index].enemyType;
        }
        if (enemyType == null || enemyType.enemyPrefab == null) return default;
        GameObject go = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        if (!go.activeSelf) go.SetActive(true);
        NetworkObject no = go.GetComponentInChildren<NetworkObject>();
        if (no != null) no.Spawn(true);
        EnemyAI ai = go.GetComponent<EnemyAI>();
        if (ai != null) SpawnedEnemies.Add(ai);
        enemyType.numberSpawned++;
        return no != null ? new NetworkObjectReference(no) : default;
    }

    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (EnemyAI e in SpawnedEnemies)
            if (e != null) Object.Destroy(e.gameObject);
        foreach (GameObject go in spawnedSyncedObjects)
            if (go != null) Object.Destroy(go);
        foreach (GameObject go in spawnedScrap)
            if (go != null) Object.Destroy(go);
        SpawnedEnemies.Clear();
        spawnedSyncedObjects.Clear();
        spawnedScrap.Clear();
        if (currentLevel != null)
            foreach (SpawnableEnemyWithRarity s in currentLevel.Enemies)
                if (s?.enemyType != null) s.enemyType.numberSpawned = 0;
    }

    public void UnloadSceneObjectsEarly()
    {
        dungeonCompletedGenerating = false;
        dungeonFinishedGeneratingForAllPlayers = false;
        insideAINodes = new GameObject[0];
        outsideAINodes = new GameObject[0];
        allEnemyVents = new EnemyVent[0];
        numberOfEnemiesInScene = 0;
        dungeonGenerator = null;
        mapPropsContainer = null;
    }
}
