// Stand-in for Easy Save 3 (ES3, Assembly-CSharp-firstpass): keys kept per save file on disk, one "key<TAB>value"
// line each (value escaped), in a file named after filePath under ES3.SaveFolder (Application.persistentDataPath
// unless set). Values of simple types (numbers, bool, string, enums) round-trip through invariant text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public static class ES3
{
    private static string folder;

    public static string SaveFolder
    {
        get => folder ?? Application.persistentDataPath;
        set => folder = value;
    }

    public static string PathOf(string filePath) => Path.IsPathRooted(filePath) ? filePath : Path.Combine(SaveFolder, filePath);

    public static bool FileExists(string filePath) => File.Exists(PathOf(filePath));

    public static void DeleteFile(string filePath)
    {
        if (FileExists(filePath)) File.Delete(PathOf(filePath));
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        var data = Read(filePath);
        if (data.Remove(key)) Write(filePath, data);
    }

    public static string[] GetKeys(string filePath) => new List<string>(Read(filePath).Keys).ToArray();

    public static void Save<T>(string key, T value, string filePath)
    {
        var data = Read(filePath);
        data[key] = ToText(value);
        Write(filePath, data);
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return Read(filePath).TryGetValue(key, out string text) ? FromText<T>(text) : defaultValue;
    }

    public static T Load<T>(string key, string filePath)
    {
        if (!Read(filePath).TryGetValue(key, out string text))
            throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\".");
        return FromText<T>(text);
    }

    private static string ToText(object value)
    {
        if (value == null) return "";
        return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
    }

    private static T FromText<T>(string text)
    {
        Type t = typeof(T);
        if (t == typeof(string)) return (T)(object)text;
        if (t.IsEnum) return (T)Enum.Parse(t, text);
        // Only types that Convert.ChangeType handles load here, so lists, arrays and Unity types
        // fail, whereas Easy Save 3 serializes such types as JSON; enum names are also matched
        // case-sensitively.
        return (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, string> Read(string filePath)
    {
        var data = new Dictionary<string, string>();
        string path = PathOf(filePath);
        if (!File.Exists(path)) return data;
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
            int tab = line.IndexOf('\t');
            if (tab <= 0) continue;
            data[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
        }
        return data;
    }

    private static void Write(string filePath, Dictionary<string, string> data)
    {
        string path = PathOf(filePath);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        foreach (var kv in data) sb.Append(Escape(kv.Key)).Append('\t').Append(Escape(kv.Value)).Append('\n');
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
            char n = s[++i];
            sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
        }
        return sb.ToString();
    }
}
