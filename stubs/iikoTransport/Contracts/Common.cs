// Stand-in for the cloud transport service's contracts: common types (external system kinds, reading abstract DTOs).
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace iikoTransport.Common.Contracts
{
    public enum ExternalSystemType
    {
        Front,
        FrontPlugin
    }

    // Reads an abstract DTO: its "Type" property names the concrete class, which lives in the namespace of the declared type.
    public sealed class SubtypeConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => true;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            var json = JObject.Load(reader);
            var name = (string)json["Type"];
            var type = name == null ? objectType : objectType.Assembly.GetType(objectType.Namespace + "." + name);
            if (type == null || type.IsAbstract || !objectType.IsAssignableFrom(type))
                throw new JsonSerializationException($"Unknown {objectType.Name} type \"{name}\".");
            var value = FormatterServices.GetUninitializedObject(type);
            serializer.Populate(json.CreateReader(), value);
            return value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}

namespace System.Runtime.CompilerServices
{
    // Lets the contracts be C# records on net48.
    internal static class IsExternalInit
    {
    }
}
