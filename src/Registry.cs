/*
 * Creates one enemy type and one hidden prefab per character definition and makes them available
 * to networking and level spawning. Init fills the static types and prefabs dictionaries once,
 * parenting every prefab under an inactive, hidden container that survives scene loads.
 * RegisterNetworkPrefabs and OnStartOfRound only read those dictionaries, so they add nothing if
 * Init has not run first. OnStartOfRound also captures an audio mixer group from an existing
 * enemy's voice source into MixerGroup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using Unity.Netcode;

namespace LethalFazbear
{
    internal static class Registry
    {
        /// <summary>
        /// The inactive parent of all prefabs; once it is non-null, Init counts as done.
        /// </summary>
        static GameObject container;
        public static AudioMixerGroup MixerGroup;

        public static EnemyType Type(CharacterId id) => types.TryGetValue(id, out EnemyType t) ? t : null;
        public static IEnumerable<EnemyType> AllTypes => types.Values;
        /// <summary>
        /// Compares against the registered Springtrap type, so a null or unregistered type is never
        /// Springtrap.
        /// </summary>
        public static bool IsSpringtrap(EnemyType t) => t != null && t == Type(CharacterId.Springtrap);

        public static void Init()
        {
            // Repeat calls return here. The container is assigned only after model loading, and a
            // loading failure is logged without stopping the build.
            if (container != null) return;
            try { SourceModels.LoadAll(); } catch (Exception e) { Plugin.Log.LogError("Model loading failed: " + e); }
            container = new GameObject("LethalFazbear Prefabs");
            // The container is deactivated before any prefab is parented to it, so the prefabs
            // stay inactive in the hierarchy and their components' Awake and Start do not run on
            // the templates.
            container.SetActive(false);
            container.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(container);
            foreach (var def in CharacterDef.All)
            {
                // Each character is built in its own try, so a failure is logged and only that
                // character is missing. Types and prefabs are stored only after both steps
                // succeed, and a repeated id overwrites the earlier entry.
                try
                {
                    var type = MakeType(def);
                    var prefab = MakePrefab(def, type);
                    type.enemyPrefab = prefab;
                    types[def.id] = type;
                    prefabs[def.id] = prefab;
                }
                catch (Exception e) { Plugin.Log.LogError($"Failed to build {def.name}: {e}"); }
            }
        }

        // NetworkObjects must be known on the host at session start so connecting clients can instantiate them
        public static void RegisterNetworkPrefabs(NetworkManager nm)
        {
            foreach (var prefab in prefabs.Values)
            {
                // A failing prefab is logged as a warning and the rest are still added.
                try { nm.AddNetworkPrefab(prefab); }
                catch (Exception e) { Plugin.Log.LogWarning("AddNetworkPrefab: " + e.Message); }
            }
        }

        /// <summary>
        /// Takes the first four bytes of the MD5 of the UTF-8 string as a uint, so the same id
        /// string yields the same value on every machine.
        /// </summary>
        static uint Hash(string s)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
        }

        static EnemyType MakeType(CharacterDef def)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = "Fazbear" + def.id;
            type.enemyName = def.name;
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
            type.useNumberSpawnedFalloff = false;
            type.spawnInGroupsOf = 1;
            type.PowerLevel = def.powerLevel;
            type.DiversityPowerLevel = 1;
            // Each type has MaxCount 1 and cannot die or be destroyed; YellowBear is the only
            // character that cannot be stunned.
            type.MaxCount = 1;
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            type.canDie = false;
            type.canBeDestroyed = false;
            type.canBeStunned = def.id != CharacterId.YellowBear;
            type.stunTimeMultiplier = 1.5f;
            type.doorSpeedMultiplier = def.id == CharacterId.Foxy ? 4f : def.id == CharacterId.Springtrap ? 1.6f : 1.2f;
            type.canSeeThroughFog = true;
            type.disableAnimatorWhenFar = false;
            type.loudnessMultiplier = 1f;
            type.pushPlayerForce = 0.2f;
            type.pushPlayerDistance = 1.3f;
            type.timeToPlayAudio = 15f;
            return type;
        }

        static GameObject MakePrefab(CharacterDef def, EnemyType type)
        {
            var root = new GameObject("Fazbear" + def.id);
            root.transform.SetParent(container.transform, false);
            // The model and the collision child use the same layer 19, which keeps all of the
            // enemy's own parts on one layer.
            root.layer = 19;
            var netObj = root.AddComponent<NetworkObject>();
            // Writes NetworkObject's private GlobalObjectIdHash by reflection, so each prefab's id
            // comes from its character id string. If the field was not found, hashField is null
            // and this step is skipped.
            hashField?.SetValue(netObj, Hash("LethalFazbear." + def.id));

            var agent = root.AddComponent<NavMeshAgent>();
            agent.radius = 0.55f;
            agent.height = 2.2f;
            agent.baseOffset = 0f;
            agent.speed = def.walkSpeed;
            agent.acceleration = 30f;
            agent.angularSpeed = 420f;
            agent.stoppingDistance = 0f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            agent.areaMask = -1;

            var ai = root.AddComponent<AnimatronicAI>();
            ai.character = def.id;
            ai.enemyType = type;
            ai.enemyHP = 100;
            ai.AIIntervalTime = 0.2f;
            ai.updatePositionThreshold = 0.35f;
            ai.syncMovementSpeed = 0.16f;
            ai.exitVentAnimationTime = 1f;
            // The array's order is what index constants such as AnimatronicAI.SDormant select, so
            // the names and those constants must stay aligned; every prefab starts in the dormant
            // state.
            ai.enemyBehaviourStates = new EnemyBehaviourState[9];
            string[] stateNames = { "Dormant", "Roam", "Chase", "Special1", "Special2", "Special3", "Hidden", "Appear", "Return" };
            for (int i = 0; i < stateNames.Length; i++)
                ai.enemyBehaviourStates[i] = new EnemyBehaviourState { name = stateNames[i], parameterString = "" };
            ai.currentBehaviourState = ai.enemyBehaviourStates[AnimatronicAI.SDormant];

            ai.rig = ModelBuilder.Build(def.id, root.transform, 19);

            Transform eye = new GameObject("Eye").transform;
            eye.SetParent(root.transform, false);
            // The eye height scales with def.height, for example 1.9 m at height 1 and 2.47 m at
            // 1.3.
            eye.localPosition = new Vector3(0f, 1.9f * def.height, 0.25f);
            ai.eye = eye;

            // Four 3D sources with separate ranges; Freddy's loop carries to 40 m instead of 28.
            ai.creatureVoice = MakeSource(root.transform, "Voice", new Vector3(0f, 1.8f, 0f), 45f);
            ai.creatureSFX = MakeSource(root.transform, "SFX", new Vector3(0f, 1f, 0f), 30f);
            ai.loopSource = MakeSource(root.transform, "Loop", new Vector3(0f, 1.6f, 0f), def.id == CharacterId.Freddy ? 40f : 28f);
            ai.stepSource = MakeSource(root.transform, "Steps", new Vector3(0f, 0.2f, 0f), 35f);

            var collision = new GameObject("Collision");
            collision.transform.SetParent(root.transform, false);
            collision.layer = 19;
            // Setting an undefined tag throws in Unity; the empty catch lets the build continue
            // untagged.
            try { collision.tag = "Enemy"; } catch { }
            var capsule = collision.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            // The capsule size uses max(1, height), so shorter characters keep the full 2.3 m
            // capsule, while a height of 1.3 grows it to 2.99 m centred at 1.43.
            capsule.center = new Vector3(0f, 1.1f * Mathf.Max(1f, def.height), 0f);
            capsule.radius = 0.6f;
            capsule.height = 2.3f * Mathf.Max(1f, def.height);
            // A kinematic, gravity-free rigidbody lets the trigger capsule raise trigger events
            // without physics moving the enemy.
            var body = collision.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            collision.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            ai.touchCollider = capsule;

            var scanNode = new GameObject("ScanNode");
            scanNode.transform.SetParent(root.transform, false);
            scanNode.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            // The scan node sits on its own layer 22 with a 0.8 m trigger box at 1.4 m height and
            // shows the character's name and scan subtitle.
            scanNode.layer = 22;
            var scanBox = scanNode.AddComponent<BoxCollider>();
            scanBox.isTrigger = true;
            scanBox.size = Vector3.one * 0.8f;
            var scan = scanNode.AddComponent<ScanNodeProperties>();
            scan.headerText = def.name;
            scan.subText = def.scanSub;
            scan.nodeType = 1;
            scan.maxRange = 25;
            scan.minRange = 1;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;
            ai.scanCollider = scanBox;
            return root;
        }

        /// <summary>
        /// Builds a fully 3D source with linear falloff from 2 m to maxDist, no Doppler and no play
        /// on awake.
        /// </summary>
        static AudioSource MakeSource(Transform parent, string name, Vector3 pos, float maxDist)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.volume = 1f;
            return src;
        }

        public static void OnStartOfRound(StartOfRound sor)
        {
            foreach (SelectableLevel level in sor.levels)
            {
                if (level == null)
                    continue;
                // The mixer group is captured once, from the first enemy prefab in any level whose
                // voice source has one. The capture runs before the skip test below, so levels
                // that get no characters can still supply it.
                if (MixerGroup == null)
                {
                    foreach (SpawnableEnemyWithRarity spawnable in level.Enemies)
                    {
                        EnemyAI enemy = spawnable?.enemyType?.enemyPrefab != null
                            ? spawnable.enemyType.enemyPrefab.GetComponent<EnemyAI>() : null;
                        if (enemy != null && enemy.creatureVoice != null && enemy.creatureVoice.outputAudioMixerGroup != null)
                        {
                            MixerGroup = enemy.creatureVoice.outputAudioMixerGroup;
                            break;
                        }
                    }
                }
                // FazbearMoon.Level, levels without enemy and scrap spawning, and a disabled
                // SpawnOnOtherMoons setting each skip adding characters.
                if (level == FazbearMoon.Level || !level.spawnEnemiesAndScrap || !Plugin.SpawnOnOtherMoons.Value)
                    continue;
                foreach (EnemyType t in types.Values)
                {
                    // Springtrap is added only when SecretOtherMoons is on and uses SecretRarity;
                    // every other type uses OtherMoonRarity. Both values are clamped to 0..200, so
                    // 350 becomes 200 and -5 becomes 0. The Exists checks keep repeated rounds
                    // from adding duplicates.
                    if (IsSpringtrap(t))
                    {
                        if (Plugin.SecretOtherMoons.Value && !level.Enemies.Exists(x => x.enemyType == t))
                            level.Enemies.Add(new SpawnableEnemyWithRarity(t, Mathf.Clamp(Plugin.SecretRarity.Value, 0, 200)));
                    }
                    else if (!level.Enemies.Exists(x => x.enemyType == t))
                    {
                        level.Enemies.Add(new SpawnableEnemyWithRarity(t, Mathf.Clamp(Plugin.OtherMoonRarity.Value, 0, 200)));
                    }
                }
            }
        }

        static readonly Dictionary<CharacterId, GameObject> prefabs = new Dictionary<CharacterId, GameObject>();
        static readonly Dictionary<CharacterId, EnemyType> types = new Dictionary<CharacterId, EnemyType>();
        /// <summary>
        /// The private instance field is looked up once; hashField is null when NetworkObject has
        /// no such field.
        /// </summary>
        static readonly FieldInfo hashField = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
