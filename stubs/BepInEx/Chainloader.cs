// Stand-in for BepInEx's chainloader (BepInEx.Bootstrap): the part that starts a plug-in found in an assembly.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Finds the [BepInPlugin] class in the assembly, puts it on a new GameObject named after the plug-in
        // (kept across scene loads) and returns the instance; AddComponent runs its Awake.
        public static BaseUnityPlugin StubLoad(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            Type type = types.FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                                                  && BepInPlugin.Of(t) != null);
            if (type == null) throw new InvalidOperationException("No [BepInPlugin] class in " + asm.GetName().Name);
            return StubLoad(type);
        }

        // Loads every assembly under the plugins folder, as BepInEx does at start, and starts the [BepInPlugin] classes
        // found in them; other mods' assemblies are then there for the plug-ins that look them up.
        public static void StubLoadFolder(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories))
            {
                Assembly asm = Assembly.LoadFrom(dll);
                if (asm.GetTypes().Any(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && BepInPlugin.Of(t) != null)) StubLoad(asm);
            }
        }

        public static BaseUnityPlugin StubLoad(Type pluginType)
        {
            var meta = BepInPlugin.Of(pluginType)
                ?? throw new InvalidOperationException(pluginType.FullName + " has no [BepInPlugin] attribute");
            var go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (BaseUnityPlugin)go.AddComponent(pluginType);
        }
    }
}
