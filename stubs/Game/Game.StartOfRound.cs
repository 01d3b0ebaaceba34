// Stand-in for the game's round controller StartOfRound (Assembly-CSharp): levels, players, start of game,
// landing, leaving and the day passing, in the game's order with plain bodies.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int defaultPlanet;
    public int randomMapSeed;
    public bool overrideRandomSeed;
    public int overrideSeedNumber;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public PlayerControllerB localPlayerController;
    public bool allPlayersDead;
    public int livingPlayers = 1;
    public int connectedPlayersAmount;
    public float fearLevel;
    public bool fearLevelIncreasing;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool travellingToNewLevel;
    public bool hangarDoorsClosed;
    public Transform shipLandingPosition;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public AllItemsList allItemsList;

    public int collidersAndRoomMask = 2304;
    public int collidersAndRoomMaskAndDefault = 2305;
    public int collidersRoomDefaultAndFoliage = 3329;
    public int allPlayersCollideWithMask = -1;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        SetTimeAndPlanetToSavedSettings();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private void SetTimeAndPlanetToSavedSettings()
    {
        string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : "LCSaveFile1";
        randomMapSeed = ES3.Load("RandomSeed", file, 0);
        int planet = ES3.Load("CurrentPlanetID", file, defaultPlanet);
        TimeOfDay tod = TimeOfDay.Instance;
        if (tod != null)
        {
            tod.timesFulfilledQuota = ES3.Load("QuotaFulfilled", file, 0);
            tod.profitQuota = ES3.Load("ProfitQuota", file, tod.quotaVariables.startingQuota);
            tod.timeUntilDeadline = ES3.Load("DeadlineTime", file, (int)(tod.totalTime * tod.quotaVariables.deadlineDaysAmount));
            tod.quotaFulfilled = ES3.Load("QuotaFulfilled2", file, 0);
            tod.UpdateProfitQuotaCurrentTime();
        }
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null)
            terminal.groupCredits = ES3.Load("GroupCredits", file, tod != null ? tod.quotaVariables.startingCredits : 60);
        if (planet < 0 || planet >= levels.Length) planet = defaultPlanet;
        ChangeLevel(planet);
    }

    public void ChangeLevel(int levelID)
    {
        if (levelID < 0 || levelID >= levels.Length) return;
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentLevel = currentLevel;
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = currentLevel;
    }

    /// <summary>
    /// With no ServerRpc attribute this runs right away on the calling instance and then calls
    /// ChangeLevelClientRpc on that same instance. A Netcode server RPC would instead be sent from
    /// the client to the server.
    /// </summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        ChangeLevelClientRpc(levelID, newGroupCreditsAmount);
    }

    /// <summary>
    /// This is a plain method rather than a Netcode client RPC, so the credits and the level change
    /// only on the instance that calls it. travellingToNewLevel is set and cleared within this one
    /// call.
    /// </summary>
    public void ChangeLevelClientRpc(int levelID, int newGroupCreditsAmount)
    {
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        travellingToNewLevel = true;
        ChangeLevel(levelID);
        travellingToNewLevel = false;
    }

    // The host pulls the lever: the level scene is loaded and the round generated on it.
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartGame()
    {
        if (!IsServer || !inShipPhase || currentLevel == null) return;
        inShipPhase = false;
        allPlayersDead = false;
        randomMapSeed = overrideRandomSeed ? overrideSeedNumber : Random.Range(1, 100000000);
        levelLoading = true;
        SceneManager.sceneLoaded += SceneManager_OnLoadComplete;
        SceneManager.LoadScene(currentLevel.sceneName, LoadSceneMode.Additive);
    }

    private bool levelLoading;

    // The level's scene is in: the round is generated on it.
    private void SceneManager_OnLoadComplete(Scene scene, LoadSceneMode mode)
    {
        if (!levelLoading || currentLevel == null || scene.name != currentLevel.sceneName) return;
        levelLoading = false;
        SceneManager.sceneLoaded -= SceneManager_OnLoadComplete;
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
    }

    // Called by the round manager once the level is generated and its props are spawned.
    public void OnShipLandedMiscEvents()
    {
        shipHasLanded = true;
        TimeOfDay tod = TimeOfDay.Instance;
        if (tod != null && currentLevel != null && currentLevel.planetHasTime)
        {
            tod.currentDayTime = 0f;
            tod.normalizedTimeOfDay = 0f;
            tod.currentDayTimeStarted = true;
        }
    }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        ShipLeave();
    }

    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving) return;
        shipHasLanded = false;
        shipIsLeaving = true;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentDayTimeStarted = false;
        ShipHasLeft();
    }

    public void ShipHasLeft()
    {
        EndOfGame();
    }

    // The round's end: the level's objects and scene go, dead players come back, a day passes and the game is saved.
    public void EndOfGame(int bodiesInsured = 0, int connectedPlayersOnServer = 0, int scrapCollected = 0)
    {
        RoundManager rm = RoundManager.Instance;
        if (rm != null) rm.DespawnPropsAtEndOfRound();
        if (currentLevel != null)
        {
            Scene scene = SceneManager.GetSceneByName(currentLevel.sceneName);
            if (scene.IsValid()) SceneManager.UnloadSceneAsync(currentLevel.sceneName);
        }
        if (rm != null) rm.UnloadSceneObjectsEarly();
        ReviveDeadPlayers();
        PassTimeToNextDay(connectedPlayersOnServer);
        shipIsLeaving = false;
        inShipPhase = true;
        if (IsServer && GameNetworkManager.Instance != null) GameNetworkManager.Instance.SaveGame();
    }

    public void ReviveDeadPlayers()
    {
        allPlayersDead = false;
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p == null) continue;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.isInsideFactory = false;
            p.health = 100;
        }
        fearLevel = 0f;
    }

    public void PassTimeToNextDay(int connectedPlayersOnServer = 0)
    {
        TimeOfDay tod = TimeOfDay.Instance;
        if (tod == null) return;
        tod.timeUntilDeadline -= tod.totalTime;
        tod.OnDayChanged();
        if (tod.timeUntilDeadline <= 0f) tod.SetNewProfitQuota();
        tod.UpdateProfitQuotaCurrentTime();
    }

    public void UpdatePlayerDeaths()
    {
        int alive = 0;
        foreach (PlayerControllerB p in allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead) alive++;
        livingPlayers = alive;
        allPlayersDead = alive == 0;
    }
}
