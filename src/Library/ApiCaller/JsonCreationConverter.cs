/*
 * Base for converters that choose a concrete subtype while reading JSON. ReadJson loads the whole
 * object, asks Create for an empty instance based on its content, then lets the serializer
 * populate it, so the normal property mapping still applies.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        protected abstract T Create(Type objectType, JObject jObject);

        public override bool CanConvert(Type objectType)
        {
            // Applies to T and to every type derived from it.
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            T target = Create(objectType, jObject);
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }

        /// <summary>
        /// Wehn serializing models, we use const strings for Fields, therefore WriteJson is not implemented
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new System.NotImplementedException();
        }
    }
}
