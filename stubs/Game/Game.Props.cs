// Stand-in for the game's map props (Assembly-CSharp): entrances, doors, interact triggers, the interior's spawn
// spots and synced props, the breaker box, the mineshaft elevator and walkie-talkies, with plain bodies.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Most of these props only hold fields. InteractTrigger fires onInteractEarly then onInteract once
/// its cooldown has run out. EntranceTeleport finds the entrance with the same entranceId on the
/// other side. WalkieTalkie keeps a static list of live instances for TransmitOneShotAudio.
/// </summary>
[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

[Serializable]
public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : NetworkBehaviour
{
    public Sprite hoverIcon;
    public string hoverTip = "";
    public Sprite disabledHoverIcon;
    public string disabledHoverTip = "";
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public float currentCooldownValue;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    private void Update()
    {
        if (currentCooldownValue > 0f) currentCooldownValue -= Time.deltaTime;
    }

    // The local player presses the interact key on this trigger.
    public void Interact(Transform playerTransform)
    {
        if (!interactable || (interactCooldown && currentCooldownValue > 0f) || playerTransform == null) return;
        PlayerControllerB player = playerTransform.GetComponent<PlayerControllerB>();
        if (interactCooldown) currentCooldownValue = cooldownTime;
        onInteractEarly?.Invoke(player);
        onInteract?.Invoke(player);
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public Transform exitPoint;
    public int audioReverbPreset = -1;

    public bool FindExitPoint()
    {
        foreach (EntranceTeleport other in FindObjectsOfType<EntranceTeleport>())
        {
            if (other == this || other.isEntranceToBuilding == isEntranceToBuilding || other.entranceId != entranceId) continue;
            exitPoint = other.entrancePoint != null ? other.entrancePoint : other.transform;
            return true;
        }
        exitPoint = null;
        return false;
    }

    // Moves the local player to the matching entrance on the other side.
    public void TeleportPlayer()
    {
        if (exitPoint == null && !FindExitPoint()) return;
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null) return;
        player.TeleportPlayer(exitPoint.position, true, exitPoint.eulerAngles.y);
        player.isInsideFactory = isEntranceToBuilding;
        player.isInHangarShipRoom = false;
    }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public bool isPickingLock;
    public bool isDoorOpened;
    public InteractTrigger doorTrigger;

    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered)
    {
        if (isLocked) return;
        isDoorOpened = !isDoorOpened;
    }

    public void UnlockDoor()
    {
        isLocked = false;
    }
}

public class SpawnSyncedObject : MonoBehaviour
{
    public GameObject spawnPrefab;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public ItemGroup spawnableItems;
    public float itemSpawnRange;
    public bool spawnUsed;
    public bool spawnedItemsCopyPosition;
}

public class RandomMapObject : MonoBehaviour
{
    public List<GameObject> spawnablePrefabs = new List<GameObject>();
    public float spawnRange;
}

public class EnemyVent : NetworkBehaviour
{
    public bool occupied;
    public float spawnTime;
    public EnemyType enemyType;
    public Transform floorNode;
}

public class LungProp : MonoBehaviour
{
    public bool isLungDocked = true;
    public bool isLungPowered = true;
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
    public int leversSwitchedOff;

    public void SetSwitchesOff()
    {
        isPowerOn = false;
    }

    public void SwitchBreaker(bool on)
    {
        isPowerOn = on;
    }
}

public class MineshaftElevatorController : NetworkBehaviour
{
    public AudioClip elevatorStartDownSFX;
    public AudioClip elevatorStartUpSFX;
    public AudioClip elevatorTravelSFX;
    public AudioClip elevatorFinishDownSFX;
    public AudioClip elevatorFinishUpSFX;
    public AudioSource elevatorAudio;
    public AudioSource elevatorJingleMusic;
    public bool elevatorMovingDown;
    public bool elevatorFinishedMoving = true;
}

public class WalkieTalkie : MonoBehaviour
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public bool isBeingUsed;
    public AudioSource target;

    private void Awake() { allWalkieTalkies.Add(this); }
    private void OnDestroy() { allWalkieTalkies.Remove(this); }

    // Plays the sound again through every walkie-talkie in use that hears the source.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        foreach (WalkieTalkie w in allWalkieTalkies)
        {
            if (w == null || !w.isBeingUsed || w.target == null) continue;
            if (Vector3.Distance(w.transform.position, audioSource.transform.position) < audioSource.maxDistance)
                w.target.PlayOneShot(clip, vol);
        }
    }
}
