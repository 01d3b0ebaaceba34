// Stand-in for the game's enemy classes (Assembly-CSharp): EnemyType, EnemyAI (the base every enemy derives from,
// with plain bodies: Update counts down to DoAIInterval every AIIntervalTime seconds, DoAIInterval walks the agent
// to its destination, states switch by index, sight and targeting checks), its collision relay, scan nodes and two
// vanilla enemies for the levels' lists.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public int spawnInGroupsOf = 1;
    public float PowerLevel = 1f;
    public int DiversityPowerLevel;
    public int MaxCount = 1;
    public int numberSpawned;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public bool destroyOnDeath = true;
    public bool canBeDestroyed = true;
    public bool canBeStunned = true;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public bool canSeeThroughFog;
    public bool disableAnimatorWhenFar;
    public float loudnessMultiplier = 1f;
    public float pushPlayerForce;
    public float pushPlayerDistance;
    public float timeToPlayAudio = 0.5f;
}

[Serializable]
public class EnemyBehaviourState
{
    public string name = "";
    public bool playOneShotVoice;
    public bool playOneShotSFX;
    public AudioClip VoiceClip;
    public AudioClip SFXClip;
    public string parameterString = "";
    public bool boolValue;
}

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Transform eye;
    public NavMeshAgent agent;
    public NavMeshPath path1;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public bool inSpecialAnimation;
    public int thisEnemyIndex;

    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;

    public float AIIntervalTime = 0.2f;
    public float updateDestinationInterval;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public float exitVentAnimationTime = 1f;
    public bool ventAnimationFinished = true;
    public Vector3 serverPosition;
    public Vector3 serverRotation;

    public GameObject[] allAINodes = new GameObject[0];
    public Transform targetNode;
    public Transform favoriteSpot;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;
    public float timeSinceSpawn;
    public float openDoorSpeedMultiplier = 1f;
    public bool daytimeEnemyLeaving;

    public virtual void Start()
    {
        agent = gameObject.GetComponentInChildren<NavMeshAgent>();
        path1 = new NavMeshPath();
        serverPosition = transform.position;
        destination = transform.position;
        isOutside = transform.position.y > -80f;
        if (RoundManager.Instance != null) thisEnemyIndex = RoundManager.Instance.numberOfEnemiesInScene++;
        GetAINodes();
        if (enemyType != null) openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
        if (enemyBehaviourStates != null && enemyBehaviourStates.Length > 0 && currentBehaviourState == null)
            currentBehaviourState = enemyBehaviourStates[Mathf.Clamp(currentBehaviourStateIndex, 0, enemyBehaviourStates.Length - 1)];
        if (IsOwner) SyncPositionToClients();
    }

    public void GetAINodes()
    {
        string tag = isOutside ? "OutsideAINode" : "AINode";
        try { allAINodes = GameObject.FindGameObjectsWithTag(tag) ?? new GameObject[0]; }
        catch { allAINodes = new GameObject[0]; }
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        GetAINodes();
    }

    public virtual void Update()
    {
        timeSinceSpawn += Time.deltaTime;
        if (stunNormalizedTimer >= 0f)
            stunNormalizedTimer -= Time.deltaTime / Mathf.Max(0.01f, enemyType != null ? enemyType.stunTimeMultiplier : 1f);
        if (!IsOwner)
        {
            transform.position = Vector3.Lerp(transform.position, serverPosition, Mathf.Clamp01(Time.deltaTime / Mathf.Max(0.01f, syncMovementSpeed)));
            return;
        }
        if (isEnemyDead) return;
        if (!inSpecialAnimation && movingTowardsTargetPlayer && targetPlayer != null)
            destination = targetPlayer.transform.position;
        if (updateDestinationInterval >= 0f)
        {
            updateDestinationInterval -= Time.deltaTime;
        }
        else
        {
            DoAIInterval();
            updateDestinationInterval = AIIntervalTime;
        }
    }

    public virtual void DoAIInterval()
    {
        if (inSpecialAnimation) return;
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh)
            agent.SetDestination(destination);
        SyncPositionToClients();
    }

    /// <summary>
    /// Only moves serverPosition once the enemy has drifted past updatePositionThreshold; unlike
    /// the game, which also sends that position to the other clients, this stub sends nothing.
    /// </summary>
    public void SyncPositionToClients()
    {
        if (Vector3.Distance(serverPosition, transform.position) > updatePositionThreshold)
            serverPosition = transform.position;
    }

    /// <summary>
    /// Only switches on this client in this stub; the game's version also sends the new state index
    /// to the other clients over the network.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        if (currentBehaviourStateIndex == stateIndex) return;
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        if (enemyBehaviourStates != null && stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length)
            currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            int mask = agent != null ? agent.areaMask : NavMesh.AllAreas;
            if (NavMesh.SamplePosition(position, out NavMeshHit hit, 1.75f, mask)) position = hit.position;
            path1 = new NavMeshPath();
            if (!NavMesh.CalculatePath(transform.position, position, mask, path1)) return false;
            if (path1.corners == null || path1.corners.Length == 0) return false;
            if (Vector3.Distance(path1.corners[path1.corners.Length - 1], position) > 1.55f) return false;
        }
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        targetPlayer = playerScript;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkForMineshaftStartTile = false)
    {
        if (playerScript == null) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return playerScript.isPlayerControlled && !playerScript.isPlayerDead
               && (overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside);
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        if (!isOutside) { if (objectPosition.y > -80f) return false; }
        else if (objectPosition.y < -100f) return false;
        Transform from = overrideEye != null ? overrideEye : eye != null ? eye : transform;
        if (Vector3.Distance(from.position, objectPosition) >= range) return false;
        if (Physics.Linecast(from.position, objectPosition, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 2305, QueryTriggerInteraction.Ignore))
            return false;
        return Vector3.Angle(from.forward, objectPosition - from.position) < width
               || Vector3.Distance(transform.position, objectPosition) < proximityAwareness;
    }

    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        if (StartOfRound.Instance == null) return null;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            if (PlayerIsTargetable(p) && p.gameplayCamera != null
                && CheckLineOfSightForPosition(p.gameplayCamera.transform.position, width, range, proximityAwareness))
                return p;
        return null;
    }

    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f)
    {
        PlayerControllerB previous = targetPlayer;
        float best = float.MaxValue;
        PlayerControllerB found = null;
        if (StartOfRound.Instance != null)
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!PlayerIsTargetable(p)) continue;
                if (requireLineOfSight && !CheckLineOfSightForPosition(p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position, viewWidth, 40)) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d < best) { best = d; found = p; }
            }
        if (found != null && previous != null && found != previous && PlayerIsTargetable(previous)
            && Mathf.Abs(best - Vector3.Distance(transform.position, previous.transform.position)) < bufferDistance)
            found = previous;
        targetPlayer = found;
        return targetPlayer != null;
    }

    /// <summary>
    /// avoidLineOfSight, doAsync, maxAsyncIterations and capDistance are ignored in this stub,
    /// which always finishes within one call; the game's method uses them to skip nodes in players'
    /// view and to spread the search over frames.
    /// </summary>
    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0, bool doAsync = false, int maxAsyncIterations = 50, bool capDistance = false)
    {
        var nodes = new List<GameObject>(allAINodes ?? new GameObject[0]);
        nodes.RemoveAll(n => n == null);
        nodes.Sort((a, b) => Vector3.Distance(pos, b.transform.position).CompareTo(Vector3.Distance(pos, a.transform.position)));
        return PickNode(nodes, offset);
    }

    /// <summary>
    /// avoidLineOfSight is ignored in this stub, unlike the game's method, which uses it to skip
    /// nodes in players' view.
    /// </summary>
    public Transform ChooseClosestNodeToPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0)
    {
        var nodes = new List<GameObject>(allAINodes ?? new GameObject[0]);
        nodes.RemoveAll(n => n == null);
        nodes.Sort((a, b) => Vector3.Distance(pos, a.transform.position).CompareTo(Vector3.Distance(pos, b.transform.position)));
        return PickNode(nodes, offset);
    }

    private Transform PickNode(List<GameObject> sorted, int offset)
    {
        int skipped = 0;
        foreach (GameObject n in sorted)
        {
            if (!SetDestinationToPositionCheckOnly(n.transform.position)) continue;
            if (skipped++ < offset) continue;
            targetNode = n.transform;
            return targetNode;
        }
        return targetNode;
    }

    private bool SetDestinationToPositionCheckOnly(Vector3 position)
    {
        int mask = agent != null ? agent.areaMask : NavMesh.AllAreas;
        var path = new NavMeshPath();
        return NavMesh.CalculatePath(transform.position, position, mask, path) && path.status == NavMeshPathStatus.PathComplete;
    }

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || !ventAnimationFinished || inKillAnimation || stunNormalizedTimer >= 0f || other == null) return null;
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        if (player == null || GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController) return null;
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null)
    {
    }

    /// <summary>
    /// hitDirection is ignored, and the hit runs only on this client; the game's version also sends
    /// the hit over the network.
    /// </summary>
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
        if (destroy && (enemyType == null || enemyType.canBeDestroyed)) Destroy(gameObject);
    }

    /// <summary>
    /// The kill happens only on this client with no network message, unlike the game's version,
    /// which syncs it to the other clients.
    /// </summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (enemyType != null && !enemyType.canDie && !overrideDestroy) return;
        KillEnemy(overrideDestroy);
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || (enemyType != null && !enemyType.canBeStunned)) return;
        if (setToStunned)
        {
            stunNormalizedTimer = setToStunTime;
            stunnedByPlayer = setStunnedByPlayer;
        }
        else
        {
            stunNormalizedTimer = 0f;
        }
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
        base.OnDestroy();
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;
    public bool onlyCollideWhenGrounded;

    /// <summary>
    /// onlyCollideWhenGrounded is never read in this stub; the game's version skips player contacts
    /// unless the player's CharacterController is grounded.
    /// </summary>
    private void OnTriggerStay(Collider other)
    {
        if (mainScript == null || other == null) return;
        if (other.gameObject.tag == "Player") mainScript.OnCollideWithPlayer(other);
        else if (canCollideWithEnemies && other.gameObject.tag == "Enemy")
        {
            EnemyAICollisionDetect hit = other.gameObject.GetComponent<EnemyAICollisionDetect>();
            if (hit != null && hit.mainScript != null && hit.mainScript != mainScript)
                mainScript.OnCollideWithEnemy(other, hit.mainScript);
        }
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 7;
    public int minRange = 5;
    public bool requiresLineOfSight = true;
    public string headerText = "";
    public string subText = "";
    public int scrapValue;
    public int creatureScanID = -1;
    public int nodeType;
}

// Two vanilla enemies, so the levels' enemy lists hold real prefabs.
public class FlowermanAI : EnemyAI
{
}

public class HoarderBugAI : EnemyAI
{
}
