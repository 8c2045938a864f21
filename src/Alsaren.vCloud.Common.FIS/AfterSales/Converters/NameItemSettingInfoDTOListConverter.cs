/*
 * Reads and writes a List<NameItemSettingInfoDTO> as a JSON array. Each element is handed to
 * JsonSerializer with the same options, so the item converter those options hold can pick the
 * concrete subtype. Read returns null for an empty array, because the list is only created when
 * the first object element arrives.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using WingInterfaceLibrary.DTO.Device;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Converters
{
    internal class NameItemSettingInfoDTOListConverter : JsonConverter<List<NameItemSettingInfoDTO>>
    {
        public override bool CanConvert(Type typeToConvert)
        {
            // Matches only the exact closed type List<NameItemSettingInfoDTO>, not lists of
            // derived types or other collection types.
            if (!typeToConvert.IsGenericType)
                return false;
            if (typeToConvert.GetGenericTypeDefinition() != typeof(List<>))
                return false;
            return typeToConvert.GetGenericArguments()[0] == typeof(NameItemSettingInfoDTO);
        }

        public override List<NameItemSettingInfoDTO>? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException();
            }

            // Stays null until an object element is seen, so [] reads back as null rather than as
            // an empty list.
            List<NameItemSettingInfoDTO>? nameItemInfoDTOList = null;

            while (reader.Read())
            {
                // If we read `EndArray`, that means we read the entire object already.
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    return nameItemInfoDTOList;
                }

                // Only object elements are deserialized; scalar elements such as strings or null
                // are passed over.
                if (reader.TokenType == JsonTokenType.StartObject)
                {
                    NameItemSettingInfoDTO nameItemInfoDTO = JsonSerializer.Deserialize<NameItemSettingInfoDTO>(ref reader, options)!;
                    if (nameItemInfoDTOList == null)
                    {
                        nameItemInfoDTOList = new List<NameItemSettingInfoDTO>();
                    }

                    // An element that deserializes to null is not added.
                    if (nameItemInfoDTO != null)
                    {
                        nameItemInfoDTOList.Add(nameItemInfoDTO);
                    }
                }
            }

            throw new JsonException();
        }

        public override void Write(
            Utf8JsonWriter writer,
            List<NameItemSettingInfoDTO> value,
            JsonSerializerOptions options)
        {
            // A null list is written as JSON null, and an empty list as [].
            if (value != null)
            {
                writer.WriteStartArray();
                foreach (var item in value)
                {
                    JsonSerializer.Serialize(writer, item, options);
                }
                writer.WriteEndArray();
                return;
            }
            writer.WriteNullValue();
        }
    }
}
