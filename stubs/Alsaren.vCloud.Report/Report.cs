// Stands in for Alsaren.vCloud.Report (the report library, not served by any registry): a report document as the host saves it,
// its reader and the Newtonsoft.Json converters the SDK serializes its parts with. One plain JSON layout: {"Id","Template":
// {"Blocks":[{"Elements":[{"Id","Tag":{"Id","Name"}}]}]},"ElementValues":[{"Key":<tag>,"Value":<value>}],"MeasureElementValues":
// [{"Key":<tag>,"Value":[{"Key":<measure tag>,"Value":<value>}]}]}, a value being {"Type":"TextElementValue","Text":"..."}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.vCloud.Report.Interfaces;
using Alsaren.vCloud.Report.JsonConverters;
using Alsaren.vCloud.Report.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alsaren.vCloud.Report
{
    public static class RepportDeserializeHelper
    {
        public static ReportInfo DeserializeReport(string filePath)
        {
            return JsonConvert.DeserializeObject<ReportInfo>(File.ReadAllText(filePath), new ElementValueDictionaryJsonConverter(),
                new ElementValueJsonConverter(), new DictionaryJsonConverter<MeasureTag, TextElementValue>(),
                new DictionaryJsonConverter<ElementTag, Dictionary<MeasureTag, TextElementValue>>());
        }
    }
}

namespace Alsaren.vCloud.Report.Interfaces
{
    /// <summary>The value the report holds for one element.</summary>
    public interface IElementValue
    {
    }
}

namespace Alsaren.vCloud.Report.Models
{
    public class ReportInfo
    {
        public string Id { get; set; }

        public ReportTemplate Template { get; set; }

        public Dictionary<ElementTag, IElementValue> ElementValues { get; set; } = new Dictionary<ElementTag, IElementValue>();

        public Dictionary<ElementTag, Dictionary<MeasureTag, TextElementValue>> MeasureElementValues { get; set; } =
            new Dictionary<ElementTag, Dictionary<MeasureTag, TextElementValue>>();
    }

    public class ReportTemplate
    {
        public List<ReportBlock> Blocks { get; set; } = new List<ReportBlock>();
    }

    public class ReportBlock
    {
        public List<ReportElement> Elements { get; set; } = new List<ReportElement>();
    }

    public class ReportElement
    {
        public string Id { get; set; }

        public ElementTag Tag { get; set; }
    }

    public class ElementTag
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class MeasureTag
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class TextElementValue : IElementValue
    {
        public string Text { get; set; }
    }
}

namespace Alsaren.vCloud.Report.JsonConverters
{
    /// <summary>A dictionary whose keys are objects, as a JSON array of {"Key","Value"} pairs.</summary>
    public class DictionaryJsonConverter<TKey, TValue> : JsonConverter<Dictionary<TKey, TValue>>
    {
        public override void WriteJson(JsonWriter writer, Dictionary<TKey, TValue> value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value.ToList());
        }

        public override Dictionary<TKey, TValue> ReadJson(JsonReader reader, Type objectType, Dictionary<TKey, TValue> existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize<List<KeyValuePair<TKey, TValue>>>(reader)?.ToDictionary(x => x.Key, x => x.Value);
        }
    }

    public class ElementValueDictionaryJsonConverter : DictionaryJsonConverter<ElementTag, IElementValue>
    {
    }

    /// <summary>An element value with its kind: {"Type":"<class name in Alsaren.vCloud.Report.Models>", ...its properties}.</summary>
    public class ElementValueJsonConverter : JsonConverter<IElementValue>
    {
        public override void WriteJson(JsonWriter writer, IElementValue value, JsonSerializer serializer)
        {
            var json = JObject.FromObject(value);
            json.AddFirst(new JProperty("Type", value.GetType().Name));
            json.WriteTo(writer);
        }

        public override IElementValue ReadJson(JsonReader reader, Type objectType, IElementValue existingValue, bool hasExistingValue,
            JsonSerializer serializer)
        {
            var json = JObject.Load(reader);
            var type = typeof(TextElementValue).Assembly.GetType(typeof(TextElementValue).Namespace + "." + json.Value<string>("Type"), true);
            return (IElementValue)json.ToObject(type);
        }
    }

    /// <summary>For the read-only cell tables of a template; the plain report layout here has no tables, so it takes no type.</summary>
    public class ReadOnlyCellDictionaryJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return false;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
