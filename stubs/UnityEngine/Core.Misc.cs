// Stand-in for UnityEngine.CoreModule's small services: Debug (writes to the Console), Application, Screen, Cursor,
// PlayerPrefs (in memory), SystemInfo, LayerMask, Resources, HideFlags and the script attributes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public class Debug
    {
        /// <summary>
        /// isDebugBuild is fixed at true here, whereas Unity reports true only in the editor and in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => true;
        static void Write(LogType type, string text)
        {
            // Messages go to the process console, not to Unity's player log, and handlers get a
            // stack trace only for exceptions, where Unity usually passes one for every message.
            string tag = type == LogType.Warning ? "Warning" : type == LogType.Log ? "Info   " : "Error  ";
            Console.WriteLine("[" + tag + ":   Unity Log] " + text);
            Application.RaiseLog(text, type == LogType.Exception ? Environment.StackTrace : "", type);
        }
        static string Str(object o) => o?.ToString() ?? "Null";
        public static void Log(object message) => Write(LogType.Log, Str(message));
        /// <summary>
        /// The context object is ignored in this stub; Unity uses it to highlight that object in
        /// the editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, Str(message));
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, Str(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Str(message));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, Str(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Str(message));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, Str(exception));
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, Str(exception));
        public static void LogAssertion(object message) => Write(LogType.Assert, Str(message));
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Str(message)); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message); }
        /// <summary>
        /// DrawLine, DrawRay and Break do nothing here; Unity draws the lines in the Scene view and
        /// Break pauses the editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        internal static void RaiseLog(string text, string stack, LogType type)
        {
            try { logMessageReceived?.Invoke(text, stack, type); logMessageReceivedThreaded?.Invoke(text, stack, type); } catch { }
        }

        // Paths are settable here so the host can point them at its own folders.
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Lethal Company_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        static string s_Persistent = Path.Combine(Path.GetTempPath(), "unity-stub", "Zeekerss", "Lethal Company");
        public static string persistentDataPath
        {
            get { try { Directory.CreateDirectory(s_Persistent); } catch { } return s_Persistent; }
            set => s_Persistent = value;
        }
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "unity-stub", "cache");
        /// <summary>
        /// Always empty here, where Unity gives the path of its log file.
        /// </summary>
        public static string consoleLogPath => "";
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Fixed at true here, and platform below is fixed at WindowsPlayer whatever the host OS,
        /// while Unity reports the real values.
        /// </summary>
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string productName => "Lethal Company";
        public static string companyName => "Zeekerss";
        public static string identifier => "com.Zeekerss.LethalCompany";
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2022.3.9f1";
        public static void Quit() => Quit(0);
        /// <summary>
        /// exitCode is ignored; Quit only sets StubEngine.QuitRequested and raises quitting at
        /// once, and the process keeps running, unlike a Unity player, which exits.
        /// </summary>
        public static void Quit(int exitCode)
        {
            StubEngine.QuitRequested = true;
            try { quitting?.Invoke(); } catch (Exception e) { StubEngine.LogCaught(e, null); }
        }
        /// <summary>
        /// Does nothing here; Unity opens the address with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) { }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public sealed class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        /// <summary>
        /// The new size takes effect at once here, whereas Unity applies it at the end of the
        /// frame; resolutions lists only this one mode, with a fixed 60 Hz.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { Screen.width = width; Screen.height = height; fullScreenMode = mode; }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public class Cursor
    {
        /// <summary>
        /// Only stored here; Unity applies these values to the real cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class PlayerPrefs
    {
        /// <summary>
        /// Values live only in this dictionary and Save does nothing, so nothing outlasts the
        /// process, unlike Unity, which writes them to disk or the registry.
        /// </summary>
        static readonly Dictionary<string, object> s_Prefs = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_Prefs[key] = value;
        public static void SetFloat(string key, float value) => s_Prefs[key] = value;
        public static void SetString(string key, string value) => s_Prefs[key] = value;
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => s_Prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => s_Prefs.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => s_Prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_Prefs.ContainsKey(key);
        public static void DeleteKey(string key) => s_Prefs.Remove(key);
        public static void DeleteAll() => s_Prefs.Clear();
        public static void Save() { }
    }

    public sealed class SystemInfo
    {
        /// <summary>
        /// Fixed values, except the name, OS and processor count, which come from
        /// System.Environment rather than the hardware.
        /// </summary>
        public static string deviceUniqueIdentifier => "00000000000000000000000000000000stub";
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "Stub PC";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "Stub CPU";
        public static int systemMemorySize => 16384;
        public static string graphicsDeviceName => "Stub GPU";
        public static int graphicsMemorySize => 8192;
        public static bool supportsComputeShaders => true;
    }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? StubEngine.LayerNames[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(StubEngine.LayerNames, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            if (layerNames != null) foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public sealed class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var o in Object.LiveSnapshot()) if (!o.m_Destroyed && o is T t) l.Add(t);
            return l.ToArray();
        }
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var l = new List<Object>();
            foreach (var o in Object.LiveSnapshot()) if (!o.m_Destroyed && type.IsInstanceOfType(o)) l.Add(o);
            return l.ToArray();
        }
        /// <summary>
        /// Nothing is unloaded; the returned operation is already finished.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { m_Done = true, m_Progress = 1f };
    }

    // ---- attributes ----
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class SelectionBase : Attribute { }
    /// <summary>
    /// These constructors, like those of TextArea, Multiline and ColorUsage below, discard their
    /// arguments, whereas Unity's attributes keep them in fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class HelpURLAttribute : Attribute { public HelpURLAttribute(string url) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } public ContextMenu(string itemName, bool isValidateFunction) { } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; set; }
    }
    public abstract class PropertyAttribute : Attribute { public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : PropertyAttribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class SpaceAttribute : PropertyAttribute { public readonly float height; public SpaceAttribute() { height = 8f; } public SpaceAttribute(float height) { this.height = height; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : PropertyAttribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MultilineAttribute : PropertyAttribute { public MultilineAttribute() { } public MultilineAttribute(int lines) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class DelayedAttribute : PropertyAttribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class ColorUsageAttribute : PropertyAttribute { public ColorUsageAttribute(bool showAlpha) { } public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NonReorderableAttribute : PropertyAttribute { }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
        public string oldName { get; }
    }
}
