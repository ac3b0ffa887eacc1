// Engine stand-in (stubs/): plain headless replacement for the engine's PlayerPrefs and JsonUtility; not the engine's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    // A typed store kept in "prefs" under Application.persistentDataPath, one "i|f<TAB>key<TAB>value" line per key.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (string line in File.ReadAllLines(FilePath))
                        {
                            string[] p = line.Split('\t');
                            if (p.Length != 3) continue;
                            if (p[0] == "i" && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) s_Values[p[1]] = i;
                            else if (p[0] == "f" && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) s_Values[p[1]] = f;
                        }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs: cannot read " + FilePath + ": " + e.Message);
                }
                return s_Values;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            if (s_Values == null) return;
            try
            {
                File.WriteAllLines(FilePath, s_Values.Select(kv => (kv.Value is int ? "i\t" : "f\t") + kv.Key + "\t"
                    + (kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : ((int)kv.Value).ToString(CultureInfo.InvariantCulture))));
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: cannot write " + FilePath + ": " + e.Message);
            }
        }

        internal static void Reset() => s_Values = null;
    }

    // Hands on to Newtonsoft.Json with a contract that uses the serialized fields (never properties).
    public static class JsonUtility
    {
        sealed class FieldsOnly : DefaultContractResolver
        {
            /// <summary>
            /// Fields that hold engine Objects are left out entirely, whereas Unity's JsonUtility
            /// writes them as instance IDs.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type t) =>
                Cloner.SerializedFields(t).Where(f => !typeof(Object).IsAssignableFrom(f.FieldType)).ToList<MemberInfo>();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Culture = CultureInfo.InvariantCulture,
            FloatFormatHandling = FloatFormatHandling.Symbol,
        };

        public static string ToJson(object obj) => obj == null ? "" : JsonConvert.SerializeObject(obj, s_Settings);

        /// <summary>
        /// Unity throws an ArgumentException when T is a MonoBehaviour or ScriptableObject, because
        /// such types cannot be created from JSON. This stub instead hands every T to
        /// Newtonsoft.Json.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, s_Settings);
    }
}
