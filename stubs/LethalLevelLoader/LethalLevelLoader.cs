// Stand-in for the LethalLevelLoader mod: only the content types and lists LllCompat reaches by reflection.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLevelLoader
{
    public enum ContentType { Vanilla, Custom, Any }

    public class ContentTag : ScriptableObject
    {
        public string contentTagName;
    }

    public class StringWithRarity
    {
        public string Name { get; set; }
        public int Rarity { get; set; }
        public StringWithRarity(string name, int rarity) { Name = name; Rarity = rarity; }
        public override string ToString() => Name + " (" + Rarity + ")";
    }

    // Shared by every kind of content; its auto-properties keep their backing fields on this base type.
    public abstract class ExtendedContent : ScriptableObject
    {
        public ExtendedMod ExtendedMod { get; internal set; }
        public ContentType ContentType { get; internal set; } = ContentType.Vanilla;
        public List<ContentTag> ContentTags { get; internal set; }
        public List<string> ContentTagStrings { get; internal set; }
    }

    public class ExtendedMod : ScriptableObject
    {
        public string ModName { get; internal set; }
        public string AuthorName { get; internal set; }
        public List<ExtendedLevel> ExtendedLevels { get; internal set; } = new List<ExtendedLevel>();

        public static ExtendedMod Create(string modName, string authorName)
        {
            var mod = CreateInstance<ExtendedMod>();
            mod.name = modName;
            mod.ModName = modName;
            mod.AuthorName = authorName;
            return mod;
        }
    }

    /// <summary>
    /// Holds only a few of the mod's ExtendedLevel members; the mod's class carries far more, such
    /// as the route price.
    /// </summary>
    public class ExtendedLevel : ExtendedContent
    {
        public SelectableLevel SelectableLevel { get; set; }
        public string contentSourceName = "Lethal Company";
        public List<string> levelTags;
        public List<StringWithRarity> SceneSelections { get; set; } = new List<StringWithRarity>();

        public List<AudioClip> ShipFlyToMoonClips { get; set; } = new List<AudioClip>();
        public List<AudioClip> ShipFlyFromMoonClips { get; set; } = new List<AudioClip>();
        public AudioClip ShipFlyToMoonClip;
        public AudioClip ShipFlyFromMoonClip;

        public TerminalNode RouteNode { get; internal set; }
        public TerminalNode RouteConfirmNode { get; internal set; }
        public TerminalNode InfoNode { get; internal set; }

        // The host's way to list a vanilla level with LethalLevelLoader (as the mod does for the game's moons).
        public static ExtendedLevel StubCreate(SelectableLevel level, ContentType type = ContentType.Vanilla)
        {
            var e = CreateInstance<ExtendedLevel>();
            e.name = (level != null ? level.PlanetName : "") + "ExtendedLevel";
            e.SelectableLevel = level;
            e.ContentType = type;
            return e;
        }
    }

    // The mod's global content lists.
    public static class PatchedContent
    {
        /// <summary>
        /// The mod fills these lists itself from the game's levels and the mods it finds at
        /// start-up; here they start empty and change only through StubAdd and StubReset.
        /// </summary>
        public static Dictionary<SelectableLevel, ExtendedLevel> ExtendedLevelDictionary { get; internal set; } =
            new Dictionary<SelectableLevel, ExtendedLevel>();
        public static List<ExtendedMod> ExtendedMods { get; internal set; } = new List<ExtendedMod>();
        public static List<ExtendedLevel> ExtendedLevels { get; internal set; } = new List<ExtendedLevel>();
        public static List<SelectableLevel> SelectableLevels { get; internal set; } = new List<SelectableLevel>();

        // The host's way to list a level it made (vanilla content) in every list at once.
        public static void StubAdd(ExtendedLevel level)
        {
            if (!ExtendedLevels.Contains(level)) ExtendedLevels.Add(level);
            if (level.SelectableLevel != null)
            {
                ExtendedLevelDictionary[level.SelectableLevel] = level;
                if (!SelectableLevels.Contains(level.SelectableLevel)) SelectableLevels.Add(level.SelectableLevel);
            }
        }

        public static void StubReset()
        {
            ExtendedLevelDictionary.Clear(); ExtendedMods.Clear(); ExtendedLevels.Clear(); SelectableLevels.Clear();
        }
    }
}
