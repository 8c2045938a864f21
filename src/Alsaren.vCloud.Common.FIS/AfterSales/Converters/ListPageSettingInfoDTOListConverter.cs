/*
 * Maps JSON arrays to and from List<ListPageSettingInfoDTO> for System.Text.Json, in the same way
 * as the group setting converter. Read requires the reader to sit on '[' and loops until the
 * matching ']'. Each object token is deserialized with the caller's options and null results are
 * dropped. Write serializes the items one by one inside array brackets, or writes null for a null
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using WingInterfaceLibrary.DTO.Device;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Converters
{
    internal class ListPageSettingInfoDTOListConverter : JsonConverter<List<ListPageSettingInfoDTO>>
    {
        /// <summary>
        /// Returns true only for a type built from List&lt;&gt; whose one type argument is exactly
        /// ListPageSettingInfoDTO.
        /// </summary>
        public override bool CanConvert(Type typeToConvert)
        {
            if (!typeToConvert.IsGenericType)
            {
                return false;
            }

            if (typeToConvert.GetGenericTypeDefinition() != typeof(List<>))
            {
                return false;
            }

            return typeToConvert.GetGenericArguments()[0] == typeof(ListPageSettingInfoDTO);
        }
        public override List<ListPageSettingInfoDTO> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A missing '[' at entry throws rather than yielding an empty list.
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException();
            }

            var v = new List<ListPageSettingInfoDTO>();
            while (reader.Read()) // move to the first token in the array
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    return v;
                }
                else if (reader.TokenType == JsonTokenType.StartObject)
                {
                    // The serializer consumes the element up to its closing brace, so the loop's
                    // next Read lands on the token after it; scalar tokens are not deserialized
                    // and are skipped.
                    var model = JsonSerializer.Deserialize<ListPageSettingInfoDTO?>(ref reader, options);
                    v ??= new List<ListPageSettingInfoDTO>();

                    if (model is not null)
                    {
                        v.Add(model);
                    }
                }
            }

            // Throwing here marks JSON that ends inside the array without a closing bracket.
            throw new JsonException();
        }
        public override void Write(Utf8JsonWriter writer, List<ListPageSettingInfoDTO> value, JsonSerializerOptions options)
        {
            if (value is not null)
            {
                writer.WriteStartArray();

                foreach (var v in value)
                {
                    // Each item is written through the serializer with the same options, so nested
                    // converters still run.
                    JsonSerializer.Serialize(writer, v, options);
                }

                writer.WriteEndArray();
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }
}
