// Stand-in for the Unity engine: PlayerPrefs (kept in a file in Application.persistentDataPath) and JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>Int, float and string values by key; read lazily from PlayerPrefs.json in the current persistentDataPath, written by Save (and at quit).</summary>
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        static string loadedFrom;
        static Dictionary<string, object> values = new Dictionary<string, object>();

        static Dictionary<string, object> Store
        {
            get
            {
                // Unity keeps PlayerPrefs in a platform store such as the registry or a plist, not
                // a JSON file; here the file under persistentDataPath is reread only when that
                // path changes, dropping any unsaved values held for the old path.
                string path = Path.Combine(Application.persistentDataPath, FileName);
                if (path != loadedFrom)
                {
                    loadedFrom = path;
                    values = new Dictionary<string, object>();
                    if (File.Exists(path))
                    {
                        var doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                        if (doc != null)
                            foreach (var kv in doc)
                            {
                                var v = kv.Value as JsonObject;
                                if (v == null) continue;
                                string t = (string)v["t"];
                                values[kv.Key] = t == "i" ? (object)(int)v["v"] : t == "f" ? (object)(float)v["v"] : (string)v["v"];
                            }
                    }
                }
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Store.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Store.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Store.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Store[key] = value;
        public static void SetFloat(string key, float value) => Store[key] = value;
        public static void SetString(string key, string value) => Store[key] = value ?? "";
        public static bool HasKey(string key) => Store.ContainsKey(key);
        public static void DeleteKey(string key) => Store.Remove(key);

        public static void Save()
        {
            var store = Store;
            var o = new JsonObject();
            foreach (var kv in store)
                o[kv.Key] = kv.Value is int i ? new JsonObject { ["t"] = "i", ["v"] = i }
                    : kv.Value is float f ? new JsonObject { ["t"] = "f", ["v"] = f }
                    : new JsonObject { ["t"] = "s", ["v"] = (string)kv.Value };
            File.WriteAllText(loadedFrom, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        internal static void ResetState() { loadedFrom = null; values = new Dictionary<string, object>(); }
    }

    /// <summary>
    /// Unity's field rules (public fields and [SerializeField] ones, not [NonSerialized], no properties; a null string is
    /// written as ""), handed on to System.Text.Json.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityFields } },
        };

        static void UnityFields(JsonTypeInfo info)
        {
            // Only object contracts are rebuilt, so dictionaries keep System.Text.Json's handling
            // and a Dictionary field is written, though Unity's JsonUtility skips it.
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            for (var t = info.Type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Auto-property backing fields (names holding '<') are skipped even with
                    // [field: SerializeField], which Unity does serialize.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.Name.Contains('<')) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    var p = info.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    var field = f;
                    p.Get = f.FieldType == typeof(string) ? o => field.GetValue(o) ?? "" : o => field.GetValue(o);
                    p.Set = (o, v) => field.SetValue(o, v);
                    info.Properties.Add(p);
                }
        }

        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, options);
    }
}
