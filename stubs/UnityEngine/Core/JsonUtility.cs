// Stand-in for the Unity engine: JsonUtility, writing and reading public and [SerializeField] fields through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings { ContractResolver = new FieldsResolver() };

        public static string ToJson(object obj) => ToJson(obj, false);

        /// <summary>The object's serialized fields as JSON; pretty output indents by four spaces. Null gives an empty string.</summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
                return string.Empty;
            var text = new StringWriter();
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(s_Settings).Serialize(writer, obj);
            return text.ToString();
        }

        /// <summary>
        /// A new T with the fields the JSON names; other fields keep their initial values. T must be a class or struct
        /// (not a primitive, enum or string), and a JSON parse error throws ArgumentException.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
                return default;
            Type t = typeof(T);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsAbstract || typeof(Object).IsAssignableFrom(t))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{t.Name}.'");
            try
            {
                return JsonConvert.DeserializeObject<T>(json, s_Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        /// <summary>Public and [SerializeField] instance fields (not [NonSerialized] or readonly) whose type is one the engine writes.</summary>
        sealed class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Writable(f.FieldType)));
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }

            static bool Writable(Type t)
            {
                if (t.IsArray)
                    return t.GetArrayRank() == 1 && Writable(t.GetElementType());
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                    return Writable(t.GetGenericArguments()[0]);
                return t.IsPrimitive || t.IsEnum || t == typeof(string) || !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false);
            }
        }
    }
}
