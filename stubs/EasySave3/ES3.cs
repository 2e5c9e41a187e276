// Stand-in for Easy Save 3 (Moodkie, Unity Asset Store): each save file holds its keys as one JSON object in a file
// under persistentDataPath (a relative path, as ES3's default location); the JSON work is handed to Newtonsoft.Json,
// which stores what Unity serializes (public and [SerializeField] fields) and the collections ES3 supports.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

public static class ES3
{
    private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new FieldContractResolver(),
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        DateParseHandling = DateParseHandling.None,
    });

    public static void Save<T>(string key, T value, string filePath)
    {
        var file = Read(filePath);
        file[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
        var path = FullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, file.ToString(Formatting.Indented));
    }

    public static T Load<T>(string key, string filePath)
    {
        if (!Read(filePath).TryGetValue(key, out var token)) throw new KeyNotFoundException($"Key \"{key}\" was not found in file \"{filePath}\".");
        return token.ToObject<T>(serializer);
    }

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        var file = Read(filePath);
        if (file.Remove(key)) File.WriteAllText(FullPath(filePath), file.ToString(Formatting.Indented));
    }

    public static void DeleteFile(string filePath)
    {
        var path = FullPath(filePath);
        if (File.Exists(path)) File.Delete(path);
    }

    private static string FullPath(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    private static JObject Read(string filePath)
    {
        var path = FullPath(filePath);
        if (!File.Exists(path)) return new JObject();
        using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }

    /// <summary>Fields as Unity serializes them (public or [SerializeField], not static or [NonSerialized]); no properties.</summary>
    private sealed class FieldContractResolver : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(System.Type objectType) =>
            objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                .Cast<MemberInfo>().ToList();

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            property.Readable = property.Writable = true;
            return property;
        }
    }
}
