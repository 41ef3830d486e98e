/*
 * Json.NET contract resolver that attaches converters for PSObject and ScriptBlock types and
 * leaves every other type to the default contract. A PSObject is written either as a JSON object
 * built from its properties or as the value it wraps. A script block is written as its text.
 * Neither converter reads JSON back.
 */
using System;
using System.Management.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UniversalDashboard
{
    /// <summary>
    /// Serializes PowerShell objects by what they hold: a wrapped object as itself, and a custom
    /// object as its properties.
    /// </summary>
    public class CustomContractResolver : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            // The base resolver caches contracts per type, so these type checks run once per type,
            // not once per value.
            var contract = base.CreateContract(objectType);
            if (typeof(PSObject).IsAssignableFrom(objectType))
            {
                contract.Converter = new PSObjectConverter();
            }
            else if (typeof(ScriptBlock).IsAssignableFrom(objectType))
            {
                contract.Converter = new ScriptBlockConverter();
            }
            return contract;
        }

        private class PSObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(PSObject).IsAssignableFrom(objectType);

            public override bool CanRead => false;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var psObject = (PSObject)value;
                // A custom object's data is its properties, so they are written as name/value
                // pairs; each value goes back through the serializer, so nested PSObjects use this
                // converter too.
                if (psObject.BaseObject is PSCustomObject)
                {
                    writer.WriteStartObject();
                    foreach (var property in psObject.Properties)
                    {
                        writer.WritePropertyName(property.Name);
                        serializer.Serialize(writer, property.Value);
                    }
                    writer.WriteEndObject();
                }
                else
                {
                    // Any other wrapper writes the object inside it; for example, a PSObject
                    // around the number 5 becomes 5, without properties added to the wrapper.
                    serializer.Serialize(writer, psObject.BaseObject);
                }
            }
        }

        private class ScriptBlockConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(ScriptBlock).IsAssignableFrom(objectType);

            public override bool CanRead => false;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // ToString of a script block gives its source text, which is written as a JSON
                // string.
                writer.WriteValue(value.ToString());
            }
        }
    }
}
