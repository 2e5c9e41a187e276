// Stand-in for UnityEngine.JsonUtility (Unity engine) on Newtonsoft.Json, with Unity's rules: public and
// [SerializeField] fields only (no properties), nested [Serializable] classes, enums as numbers, keys missing from
// the JSON keep the object's defaults, and no nulls: a null string is written "", a null list or class empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Newtonsoft.Json does the work through a contract resolver that picks Unity's fields, base
    /// classes first, and stops at MonoBehaviour and ScriptableObject. A value provider writes any
    /// null field as an empty value. After each object is read, its null non-string fields are
    /// filled with empty values, while a null string read from the JSON stays null.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? string.Empty : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);

        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, settings);

        /// <summary>
        /// This method is internal here, while Unity's JsonUtility.FromJsonOverwrite is public.
        /// </summary>
        internal static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite, settings);

        /// <summary>Whether Unity serializes the field: public or [SerializeField], not static, readonly or [NonSerialized].</summary>
        internal static bool IsSerialized(FieldInfo field) =>
            !field.IsStatic && !field.IsInitOnly && !field.IsNotSerialized &&
            (field.IsPublic || field.IsDefined(typeof(SerializeField), false));

        private static bool IsSerializableType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(type.GetGenericArguments()[0]);
            return type.IsSerializable && !type.IsAbstract && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type)
                && !(type.Namespace ?? string.Empty).StartsWith("System");
        }

        private static object EmptyValue(Type type)
        {
            if (type == typeof(string)) return string.Empty;
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            return type.IsValueType ? null : Activator.CreateInstance(type, true);
        }

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    members.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => IsSerialized(f) && IsSerializableType(f.FieldType)));
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                var inner = property.ValueProvider;
                property.ValueProvider = new NoNullValueProvider(inner, ((FieldInfo)member).FieldType);
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                contract.OnDeserializedCallbacks.Add((o, _) => FillNulls(o, GetSerializableMembers(o.GetType()).Cast<FieldInfo>()));
                return contract;
            }

            private static void FillNulls(object target, IEnumerable<FieldInfo> fields)
            {
                foreach (var field in fields)
                {
                    if (field.FieldType != typeof(string) && field.GetValue(target) == null) field.SetValue(target, EmptyValue(field.FieldType));
                }
            }
        }

        private sealed class NoNullValueProvider : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly Type type;

            public NoNullValueProvider(IValueProvider inner, Type type)
            {
                this.inner = inner;
                this.type = type;
            }

            public object GetValue(object target) => inner.GetValue(target) ?? EmptyValue(type);
            public void SetValue(object target, object value) => inner.SetValue(target, value);
        }
    }
}
