// Stand-in for the game's managers (Assembly-CSharp): TimeOfDay (the day clock and the quota deadline), HUDManager
// (clock text, tips, screen shake), GameNetworkManager (save file, hosting, saving), MenuManager, PreInitSceneScript.
using System.Collections;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using GameNetcodeStuff;
using TMPro;

/// <summary>
/// While currentDayTimeStarted is set, TimeOfDay advances the day clock each frame and shows it
/// through HUDManager.SetClock. It asks RoundManager for new enemies at each hour change and makes
/// the ship leave at day end. GameNetworkManager.SaveGame writes quota, time and round values
/// through ES3.
/// </summary>
public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public SelectableLevel currentLevel;
    public QuotaSettings quotaVariables = new QuotaSettings();
    public float lengthOfHours = 60f;
    public int numberOfHours = 18;
    public float totalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public bool currentDayTimeStarted;
    public int hour;
    public float timeUntilDeadline;
    public int daysUntilDeadline;
    public int hoursUntilDeadline;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public Light sunDirect;
    public Light sunIndirect;

    private void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
        if (timeUntilDeadline <= 0f) timeUntilDeadline = totalTime * quotaVariables.deadlineDaysAmount;
        UpdateProfitQuotaCurrentTime();
    }

    private void Update()
    {
        if (!currentDayTimeStarted || currentLevel == null || !currentLevel.planetHasTime) return;
        MoveGlobalTime();
    }

    public void MoveGlobalTime()
    {
        float speed = globalTimeSpeedMultiplier * (currentLevel != null ? currentLevel.DaySpeedMultiplier : 1f);
        currentDayTime = Mathf.Clamp(currentDayTime + Time.deltaTime * speed, 0f, totalTime);
        normalizedTimeOfDay = currentDayTime / totalTime;
        int now = (int)(normalizedTimeOfDay * numberOfHours);
        if (now != hour)
        {
            hour = now;
            if (IsServer && RoundManager.Instance != null) RoundManager.Instance.AdvanceHourAndSpawnNewBatchOfEnemies();
        }
        if (HUDManager.Instance != null) HUDManager.Instance.SetClock(normalizedTimeOfDay, numberOfHours);
        if (currentDayTime >= totalTime && StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded)
        {
            currentDayTimeStarted = false;
            StartOfRound.Instance.ShipLeaveAutomatically();
        }
    }

    public void OnDayChanged()
    {
        currentDayTime = 0f;
        normalizedTimeOfDay = 0f;
        hour = 0;
    }

    public void UpdateProfitQuotaCurrentTime()
    {
        if (totalTime <= 0f) return;
        daysUntilDeadline = (int)Mathf.Floor(timeUntilDeadline / totalTime);
        hoursUntilDeadline = (int)(timeUntilDeadline / lengthOfHours) - daysUntilDeadline * numberOfHours;
    }

    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        // Adds the fixed baseIncrease every time, where the game's quota increase grows with
        // timesFulfilledQuota.
        profitQuota += (int)quotaVariables.baseIncrease;
        quotaFulfilled = 0;
        timeUntilDeadline = totalTime * quotaVariables.deadlineDaysAmount;
        UpdateProfitQuotaCurrentTime();
    }
}

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI clockNumber;
    public string lastTipHeader = "";
    public string lastTipBody = "";
    public bool lastTipWarning;
    public int tipsShown;
    public ScreenShakeType lastShake;
    public int shakesShown;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public string SetClock(float timeNormalized, float numberOfHours, bool createNewLine = true)
    {
        int minutes = (int)(timeNormalized * (60f * numberOfHours)) + 360;
        int hours = minutes / 60;
        string newLine = createNewLine ? "\n" : " ";
        string text;
        if (hours >= 24) text = "12:00" + newLine + "AM";
        else
        {
            string amPm = newLine + (hours < 12 ? "AM" : "PM");
            if (hours > 12) hours %= 12;
            text = $"{hours}:{minutes % 60:00}{amPm}";
        }
        if (clockNumber != null) clockNumber.text = text;
        return text;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // Only records and logs the tip and ignores useSave and prefsKey; the game shows the tip
        // on screen and, with useSave, shows it just once by keeping a flag under prefsKey.
        lastTipHeader = headerText ?? "";
        lastTipBody = bodyText ?? "";
        lastTipWarning = isWarning;
        tipsShown++;
        Debug.Log($"[HUD tip{(isWarning ? " (warning)" : "")}] {headerText}: {bodyText}");
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        // Only records the shake; the game shakes the player's camera.
        lastShake = shakeType;
        shakesShown++;
    }
}

public class HostSettings
{
    public string lobbyName;
    public bool isLobbyPublic;
    public string lobbyTag;

    public HostSettings(string name, bool isPublic, string setTag = "")
    {
        lobbyName = name;
        isLobbyPublic = isPublic;
        lobbyTag = setTag;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public string currentSaveFileName = "LCSaveFile1";
    public int saveFileNum;
    public bool isHostingGame;
    public bool disableSteam = true;
    public HostSettings lobbyHostSettings;
    public PlayerControllerB localPlayerController;
    public string username = "Player";

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
    }

    public void StartHost()
    {
        isHostingGame = true;
        // The host's network starts and it loads the ship scene for everyone (next frame).
        if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsListening && NetworkManager.Singleton.StartHost())
            SceneManager.LoadScene(GameBoot.ShipSceneName);
    }

    public void SaveGame()
    {
        SaveGameValues();
        SaveLocalPlayerValues();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private void SaveGameValues()
    {
        if (!isHostingGame) return;
        TimeOfDay tod = TimeOfDay.Instance;
        StartOfRound sor = StartOfRound.Instance;
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        if (tod != null)
        {
            ES3.Save("DeadlineTime", (int)Mathf.Clamp(tod.timeUntilDeadline, 0f, 99999f), currentSaveFileName);
            ES3.Save("ProfitQuota", tod.profitQuota, currentSaveFileName);
            ES3.Save("QuotaFulfilled", tod.timesFulfilledQuota, currentSaveFileName);
            ES3.Save("QuotaFulfilled2", tod.quotaFulfilled, currentSaveFileName);
        }
        if (sor != null)
        {
            ES3.Save("CurrentPlanetID", sor.currentLevelID, currentSaveFileName);
            ES3.Save("RandomSeed", sor.randomMapSeed, currentSaveFileName);
        }
    }

    private void SaveLocalPlayerValues()
    {
        ES3.Save("PlayerName", username, "LCGeneralSaveData");
    }
}

// The init scene's menu passes on to the main menu; the main menu's waits for the player to host
// (GameBoot.HostFromMenu: the host button).
public class MenuManager : MonoBehaviour
{
    public bool isInitScene;

    private void Start()
    {
        if (isInitScene) SceneManager.LoadScene("MainMenu");
    }
}

// The launch-mode screen (the game's first scene): the player picks online (InitScene) or LAN (InitSceneLANMode);
// the stand-in's player picks online on the next frame, unless the game has left this scene by then.
public class PreInitSceneScript : MonoBehaviour
{
    private void Start()
    {
        StartCoroutine(PickOnline());
    }

    private IEnumerator PickOnline()
    {
        yield return null;
        ChooseLaunchOption(true);
    }

    public void ChooseLaunchOption(bool online)
    {
        SceneManager.LoadScene(online ? "InitScene" : "InitSceneLANMode");
    }
}
