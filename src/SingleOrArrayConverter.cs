/*
 * Newtonsoft JSON converter that lets a List<T> accept either a JSON array or a single object,
 * reading both into a list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Synotia.JediArena.Runtime
{
    public class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<T>);
        }

        /// <summary>
        /// Loads the whole token first. An array deserializes as List&lt;T&gt;, an object becomes a
        /// one-item list, and anything else (null, a string or a number) yields an empty list.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);

            if (token.Type == JTokenType.Array)
            {
                return token.ToObject<List<T>>();
            }

            if (token.Type == JTokenType.Object)
            {
                T obj = token.ToObject<T>();
                var list = new List<T>();
                list.Add(obj);
                return list;
            }

            return new List<T>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
