/*
 * Lets System.Text.Json read and write a List<GroupSettingInfoDTO> as a JSON array. Read must
 * start on the array's opening token. It walks the tokens up to the closing bracket and hands each
 * object element to the serializer with the same options, dropping elements that come back null.
 * Write emits each element in order between array brackets, or JSON null when the list itself is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using WingInterfaceLibrary.DTO.Device;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Converters
{
    internal class GroupSettingInfoDTOListConverter : JsonConverter<List<GroupSettingInfoDTO>>
    {
        /// <summary>
        /// Matches only a type built from List&lt;&gt; whose single type argument is exactly
        /// GroupSettingInfoDTO, so a list of a derived DTO type returns false.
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

            return typeToConvert.GetGenericArguments()[0] == typeof(GroupSettingInfoDTO);
        }
        public override List<GroupSettingInfoDTO> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Any first token other than '[' throws, so a bare object or scalar is rejected.
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException();
            }

            var v = new List<GroupSettingInfoDTO>();
            while (reader.Read()) // move to the first token in the array
            {
                // Tokens that are neither the closing bracket nor an object start, such as numbers
                // or strings, fall through and are passed over.
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    return v;
                }
                else if (reader.TokenType == JsonTokenType.StartObject)
                {
                    // The nested call reads the whole object and leaves the reader on its closing
                    // brace, so the next Read moves on to the following element.
                    var model = JsonSerializer.Deserialize<GroupSettingInfoDTO?>(ref reader, options);
                    v ??= new List<GroupSettingInfoDTO>();

                    if (model is not null)
                    {
                        v.Add(model);
                    }
                }
            }

            // Reached only when the input runs out before the closing bracket.
            throw new JsonException();
        }

        public override void Write(Utf8JsonWriter writer, List<GroupSettingInfoDTO> value, JsonSerializerOptions options)
        {
            if (value is not null)
            {
                writer.WriteStartArray();

                foreach (var v in value)
                {
                    // Elements are written with the same options, so converters registered there
                    // also apply to each item.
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
