// Stand-in for the game's level data (Assembly-CSharp): SelectableLevel and the spawn/weather entries it holds.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The level, spawn and weather types here only hold values with defaults and no behaviour;
/// SelectableLevel's DaySpeedMultiplier and planetHasTime feed TimeOfDay, and its arrays and lists
/// start empty rather than null.
/// </summary>
public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

[Serializable]
public class RandomWeatherWithVariables
{
    public LevelWeatherType weatherType;
    public int weatherVariable;
    public int weatherVariable2;
}

[Serializable]
public class IndoorMapHazard
{
    public GameObject prefabToSpawn;
    public AnimationCurve numberToSpawn;
    public bool spawnFacingAwayFromWall;
}

[Serializable]
public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
    public AnimationCurve numberToSpawn;
    public bool spawnFacingAwayFromWall;
}

public class SpawnableOutsideObject : ScriptableObject
{
    public GameObject prefabToSpawn;
}

[Serializable]
public class SpawnableOutsideObjectWithRarity
{
    public SpawnableOutsideObject spawnableObject;
    public AnimationCurve randomAmount;
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
    public SpawnableEnemyWithRarity() { }
    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity) { this.enemyType = enemyType; this.rarity = rarity; }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public int levelID;
    public string LevelDescription = "";
    public string riskLevel = "";
    public UnityEngine.Object videoReel; // a UnityEngine.Video.VideoClip in the game (no stand-in for it yet)
    public float timeToArrive = 1f;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public bool canSpawnMold = true;
    public bool overrideWeather;
    public LevelWeatherType overrideWeatherType = LevelWeatherType.None;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
    public SpawnableMapObject[] spawnableMapObjects = new SpawnableMapObject[0];
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public int maxEnemyPowerCount = 4;
    public int maxOutsideEnemyPowerCount = 8;
    public int maxDaytimeEnemyPowerCount = 5;
    public int minScrap = 8;
    public int maxScrap = 12;
    public float DaySpeedMultiplier = 1f;
}

[Serializable]
public class QuotaSettings
{
    public int startingQuota = 130;
    public int startingCredits = 60;
    public int deadlineDaysAmount = 3;
    public float baseIncrease = 100f;
}

public class ItemGroup : ScriptableObject
{
    public string itemSpawnTypeName = "";
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public GameObject spawnPrefab;
    public bool isScrap = true;
    public int minValue = 10;
    public int maxValue = 40;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
