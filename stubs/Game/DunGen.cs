// Stand-in for DunGen (the dungeon generator the game uses, in Assembly-CSharp): RuntimeDungeon/DungeonGenerator
// lay out a flow's tiles under a Dungeon, run the registered post-process steps (adapters such as the nav mesh
// one), then report GenerationStatus.Complete. The stand-in's DungeonFlow simply lists the tiles, placed as authored.
using System;
using System.Collections.Generic;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace DunGen
{
    public enum GenerationStatus { NotStarted, PreProcessing, TileInjection, MainPath, Branching, PostProcessing, Complete, Failed }

    public delegate void GenerationStatusDelegate(DungeonGenerator generator, GenerationStatus status);

    public class DungeonFlow : ScriptableObject
    {
        public List<GameObject> Tiles = new List<GameObject>();
    }

    public class Tile : MonoBehaviour
    {
    }

    public class Dungeon : MonoBehaviour
    {
        public DungeonFlow DungeonFlow;
        public List<Tile> AllTiles = new List<Tile>();
    }

    public class DungeonGenerator
    {
        public int Seed;
        public bool ShouldRandomizeSeed = true;
        public float LengthMultiplier = 1f;
        public DungeonFlow DungeonFlow;
        public GameObject Root;
        public Dungeon CurrentDungeon { get; private set; }
        public GenerationStatus Status { get; private set; } = GenerationStatus.NotStarted;
        public bool IsGenerating { get; private set; }
        public event GenerationStatusDelegate OnGenerationStatusChanged;

        private readonly List<KeyValuePair<int, Action<DungeonGenerator>>> postProcess = new List<KeyValuePair<int, Action<DungeonGenerator>>>();

        public void RegisterPostProcessStep(Action<DungeonGenerator> postProcessCallback, int priority = 0)
        {
            postProcess.Add(new KeyValuePair<int, Action<DungeonGenerator>>(priority, postProcessCallback));
        }

        public void UnregisterPostProcessStep(Action<DungeonGenerator> postProcessCallback)
        {
            postProcess.RemoveAll(p => p.Value == postProcessCallback);
        }

        public bool Generate()
        {
            // The seed drawn here is never used, and LengthMultiplier is ignored too; DunGen uses
            // the seed to drive random tile placement, while this stub copies DungeonFlow.Tiles in
            // list order.
            if (ShouldRandomizeSeed) Seed = new System.Random().Next();
            IsGenerating = true;
            Clear(true);
            ChangeStatus(GenerationStatus.PreProcessing);
            var go = new GameObject("Dungeon");
            if (Root != null) go.transform.SetParent(Root.transform, false);
            Dungeon dungeon = go.AddComponent<Dungeon>();
            dungeon.DungeonFlow = DungeonFlow;
            CurrentDungeon = dungeon;
            // TileInjection and Branching are never reported by this stub, though DunGen's
            // generator passes through both.
            ChangeStatus(GenerationStatus.MainPath);
            if (DungeonFlow != null)
                foreach (GameObject prefab in DungeonFlow.Tiles)
                {
                    if (prefab == null) continue;
                    GameObject tile = UnityEngine.Object.Instantiate(prefab, go.transform, false);
                    tile.name = prefab.name;
                    if (!tile.activeSelf) tile.SetActive(true);
                    Tile t = tile.GetComponent<Tile>() ?? tile.AddComponent<Tile>();
                    dungeon.AllTiles.Add(t);
                }
            ChangeStatus(GenerationStatus.PostProcessing);
            var steps = new List<KeyValuePair<int, Action<DungeonGenerator>>>(postProcess);
            steps.Sort((a, b) => b.Key.CompareTo(a.Key));
            foreach (var step in steps) step.Value(this);
            IsGenerating = false;
            ChangeStatus(GenerationStatus.Complete);
            return true;
        }

        /// <summary>
        /// stopCoroutines is ignored, since this stub generates in one synchronous call and has no
        /// coroutines to stop.
        /// </summary>
        public void Clear(bool stopCoroutines)
        {
            if (CurrentDungeon != null) UnityEngine.Object.Destroy(CurrentDungeon.gameObject);
            CurrentDungeon = null;
        }

        private void ChangeStatus(GenerationStatus status)
        {
            if (Status == status) return;
            Status = status;
            OnGenerationStatusChanged?.Invoke(this, status);
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public bool GenerateOnStart;
        public GameObject Root;

        private void Start()
        {
            if (GenerateOnStart) Generate();
        }

        public void Generate()
        {
            Generator.Root = Root != null ? Root : gameObject;
            Generator.Generate();
        }
    }
}

namespace DunGen.Adapters
{
    public abstract class BaseAdapter : MonoBehaviour
    {
        public int Priority;
        protected DungeonGenerator dungeonGenerator;

        protected virtual void OnEnable()
        {
            RuntimeDungeon runtime = GetComponent<RuntimeDungeon>();
            if (runtime == null) return;
            dungeonGenerator = runtime.Generator;
            dungeonGenerator.RegisterPostProcessStep(OnPostProcess, Priority);
        }

        protected virtual void OnDisable()
        {
            if (dungeonGenerator != null) dungeonGenerator.UnregisterPostProcessStep(OnPostProcess);
        }

        private void OnPostProcess(DungeonGenerator generator) { Run(generator); }

        protected abstract void Run(DungeonGenerator generator);
    }

    // Bakes a nav mesh over the generated dungeon's colliders, as the game's DunGen nav mesh adapter does.
    public class UnityNavMeshAdapter : BaseAdapter
    {
        public int AgentTypeID;

        protected override void Run(DungeonGenerator generator)
        {
            Dungeon dungeon = generator.CurrentDungeon;
            if (dungeon == null) return;
            NavMeshSurface surface = dungeon.gameObject.AddComponent<NavMeshSurface>();
            surface.agentTypeID = AgentTypeID;
            surface.collectObjects = CollectObjects.Children;
            surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            surface.BuildNavMesh();
        }
    }
}
