/*
 * Registration with LethalLevelLoader, done through reflection so the mod
 * works without it installed. Where LLL already holds an ExtendedLevel for
 * our level that one is used; otherwise one is built and added to LLL's
 * content lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LethalFazbear
{
    /// <summary>
    /// Registers the mod's moon with LethalLevelLoader through reflection, only when that assembly
    /// is loaded. Present finds the assembly once. Register either adopts the ExtendedLevel that
    /// LLL already maps to the level, or builds one, fills in its content fields, attaches it to a
    /// new ExtendedMod and adds it to LLL's static content lists. On every call it then copies
    /// missing ship travel clips from another level's entry and applies the route, confirm and info
    /// terminal nodes. Get and Set reach members by name, falling back from properties to fields up
    /// the type hierarchy.
    /// </summary>
    internal static class LllCompat
    {
        /// <summary>
        /// Cached result of the one-time assembly search. searched stays true even when nothing was
        /// found, so the scan is not repeated.
        /// </summary>
        private static Assembly lll;
        private static bool searched;
        /// <summary>
        /// The ExtendedLevel in use, kept between calls so a later call reuses it instead of
        /// creating another.
        /// </summary>
        private static object extendedLevel;

        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic |
                                         BindingFlags.Instance | BindingFlags.Static;

        public static bool Present
        {
            get
            {
                if (!searched)
                {
                    searched = true;
                    lll = AppDomain.CurrentDomain.GetAssemblies()
                         .FirstOrDefault(a => a.GetName().Name == "LethalLevelLoader");
                }
                return lll != null;
            }
        }

        /* Auto-properties declared on a base type keep their backing field in
         * that base type, so GetField comes back empty one type down. */
        private static FieldInfo Backing(Type t, string prop)
        {
            for (Type x = t; x != null; x = x.BaseType)
            {
                // At each level from t upward, tries the auto-property backing-field name first,
                // then a field named exactly prop. Returns null if neither exists anywhere.
                FieldInfo f = x.GetField("<" + prop + ">k__BackingField", All) ?? x.GetField(prop, All);
                if (f != null) return f;
            }
            return null;
        }

        private static void Set(object o, string prop, object value)
        {
            // Passing a Type reaches a static member with a null target, while passing an object
            // reaches an instance member. If no writable property or field matches, nothing
            // happens.
            Type t = o as Type ?? o.GetType();
            object target = o is Type ? null : o;
            PropertyInfo p = t.GetProperty(prop, All);
            // GetSetMethod(true) also accepts a non-public setter.
            if (p != null && p.CanWrite && p.GetSetMethod(true) != null) { p.SetValue(target, value); return; }
            FieldInfo f = Backing(t, prop);
            if (f != null) f.SetValue(target, value);
        }

        private static object Get(object o, string prop)
        {
            Type t = o as Type ?? o.GetType();
            object target = o is Type ? null : o;
            PropertyInfo p = t.GetProperty(prop, All);
            if (p != null && p.GetGetMethod(true) != null) return p.GetValue(target);
            FieldInfo f = Backing(t, prop);
            // Returns null both for a missing member and for a null value, so callers treat the
            // two alike.
            return f != null ? f.GetValue(target) : null;
        }

        /*
         * Ship travel clips that our level lacks are copied from the
         * Experimentation level's entry, or failing that from any other level
         * that has them.
         */
        private static void CopyShipClips(object ext, IDictionary dict)
        {
            if (dict == null) return;
            object sibling = null;
            foreach (DictionaryEntry de in dict)
            {
                var sl = de.Key as SelectableLevel;
                // The sibling is an Experimentation entry other than our own, identified by the
                // dictionary key's sceneName.
                if (sl != null && sl.sceneName == "Level1Experimentation" && de.Value != ext)
                {
                    sibling = de.Value;
                    break;
                }
            }
            foreach (string prop in new[] { "ShipFlyToMoonClips", "ShipFlyFromMoonClips" })
            {
                IList mine = Get(ext, prop) as IList;
                // Only a missing or empty list is filled; a list already holding clips is left as
                // it is.
                if (mine == null || mine.Count == 0)
                {
                    IList from = sibling != null ? Get(sibling, prop) as IList : null;
                    if (from == null || from.Count == 0)
                    {
                        /* no Experimentation entry has them: any other that does */
                        foreach (DictionaryEntry de in dict)
                        {
                            IList l = Get(de.Value, prop) as IList;
                            if (de.Value != ext && l != null && l.Count > 0) { from = l; break; }
                        }
                    }
                    if (from != null && from.Count > 0)
                    {
                        // A new list of the same runtime type is filled with the same elements, so
                        // our level does not share the source level's list object.
                        var copy = (IList)Activator.CreateInstance(from.GetType());
                        foreach (var c in from) copy.Add(c);
                        Set(ext, prop, copy);
                    }
                }
            }
            // The single-clip fields come only from the Experimentation entry, and only where ours
            // is null.
            if (sibling != null)
            {
                foreach (string prop in new[] { "ShipFlyToMoonClip", "ShipFlyFromMoonClip" })
                    if (Get(ext, prop) == null && Get(sibling, prop) != null)
                        Set(ext, prop, Get(sibling, prop));
            }
            // A count of -1 means the property could not be read as a list.
            Plugin.Log.LogInfo($"LethalLevelLoader: 87-Fazbear ship clips {(Get(ext, "ShipFlyToMoonClips") as IList)?.Count ?? -1} in / {(Get(ext, "ShipFlyFromMoonClips") as IList)?.Count ?? -1} out");
        }

        public static void Register(SelectableLevel level, TerminalNode route, TerminalNode confirm, TerminalNode info)
        {
            // Does nothing without LLL or a level. Everything below runs inside one try, so a
            // reflection failure is logged as a warning and registration stops where it failed.
            if (!Present || level == null) return;
            try
            {
                Type extended = lll.GetType("LethalLevelLoader.ExtendedLevel");
                Type mod = lll.GetType("LethalLevelLoader.ExtendedMod");
                Type patchedContent = lll.GetType("LethalLevelLoader.PatchedContent");
                if (extended == null || mod == null || patchedContent == null)
                {
                    Plugin.Log.LogWarning("LethalLevelLoader found, but not the types we expected: 87-Fazbear may not land.");
                    return;
                }

                IDictionary levelDictionary = Get(patchedContent, "ExtendedLevelDictionary") as IDictionary;

                // If LLL already maps this level to an ExtendedLevel, that one is adopted and none
                // of the building below runs.
                if (levelDictionary != null && levelDictionary.Contains(level)) extendedLevel = levelDictionary[level];
                else
                {
                    object ext = extendedLevel ?? ScriptableObject.CreateInstance(extended);
                    ((ScriptableObject)ext).name = "FazbearExtendedLevel";
                    // Both capitalisations are set because Set quietly ignores a name that does
                    // not exist on the type.
                    Set(ext, "SelectableLevel", level);
                    Set(ext, "selectableLevel", level);
                    Set(ext, "contentSourceName", "LethalFazbear");

                    Type contentType = lll.GetType("LethalLevelLoader.ContentType");
                    // Enum.Parse throws if Custom is missing from the enum, which ends
                    // registration through the outer catch.
                    if (contentType != null) Set(ext, "ContentType", Enum.Parse(contentType, "Custom"));

                    /* Tags left empty rather than null. */
                    if (Get(ext, "ContentTags") == null)
                        Set(ext, "ContentTags", Activator.CreateInstance(Backing(ext.GetType(), "ContentTags").FieldType));
                    if (Get(ext, "ContentTagStrings") == null)
                        Set(ext, "ContentTagStrings", new List<string>());

                    // levelTags is written as a raw field found up the hierarchy, and only when it
                    // is null.
                    var levelTags = Backing(extended, "levelTags");
                    if (levelTags != null && levelTags.GetValue(ext) == null)
                        levelTags.SetValue(ext, Activator.CreateInstance(levelTags.FieldType));

                    /* A level with no scene selections gets its own scene. */
                    var scenes = Get(ext, "SceneSelections") as IList;
                    Type stringWithRarity = lll.GetType("LethalLevelLoader.StringWithRarity");
                    // Only an existing, empty SceneSelections list gets an entry: the level's own
                    // scene name with weight 300. If the constructor rejects those arguments, the
                    // list is left empty.
                    if (scenes != null && scenes.Count == 0 && stringWithRarity != null)
                    {
                        object entry = null;
                        try { entry = Activator.CreateInstance(stringWithRarity, level.sceneName, 300); } catch { }
                        if (entry != null) scenes.Add(entry);
                    }

                    /* The level is listed under an ExtendedMod of its own. */
                    object em = mod.GetMethod("Create", new[] { typeof(string), typeof(string) })
                        ?.Invoke(null, new object[] { "LethalFazbear", "Valnoren" });
                    // Create is looked up by its (string, string) signature. If it is absent, the
                    // level is still added to the content lists below, just without a mod.
                    if (em != null)
                    {
                        Set(ext, "ExtendedMod", em);
                        (Get(em, "ExtendedLevels") as IList)?.Add(ext);
                        // The Contains checks here and below keep repeated calls from adding
                        // duplicates.
                        if (Get(patchedContent, "ExtendedMods") is IList mods && !mods.Contains(em)) mods.Add(em);
                    }

                    if (Get(patchedContent, "ExtendedLevels") is IList all && !all.Contains(ext)) all.Add(ext);
                    if (levelDictionary != null) levelDictionary[level] = ext;
                    // A SelectableLevels list that rejects Add is left unchanged without stopping
                    // registration.
                    if (Get(patchedContent, "SelectableLevels") is IList levels && !levels.Contains(level))
                    { try { levels.Add(level); } catch { } }

                    extendedLevel = ext;
                    Plugin.Log.LogInfo("Registered 87-Fazbear with LethalLevelLoader.");
                }

                // Ship clips and terminal nodes are applied on every call, to an adopted entry as
                // well as a built one. A null node leaves the existing value in place.
                CopyShipClips(extendedLevel, levelDictionary);
                if (route != null) Set(extendedLevel, "RouteNode", route);
                if (confirm != null) Set(extendedLevel, "RouteConfirmNode", confirm);
                if (info != null) Set(extendedLevel, "InfoNode", info);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't register 87-Fazbear with LethalLevelLoader: {e}");
            }
        }
    }
}
