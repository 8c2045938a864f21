/*
 * Reads and writes SystemSettingInfoDTO as a JSON object with four properties: two selected keys,
 * the license result string and the ListPages array. Read collects the recognized properties in
 * any order, skips all others, and builds the DTO at the closing brace. ListPages goes back
 * through JsonSerializer with the same options, so each page and its groups are handled by
 * whatever converters those options hold.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using WingInterfaceLibrary.DTO.Device;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Converters
{
    internal class SystemSettingInfoDTOConverter : JsonConverter<SystemSettingInfoDTO>
    {
        public override bool CanConvert(Type typeToConvert)
        {
            // Also accepts types derived from SystemSettingInfoDTO, but Read always builds the
            // base type.
            return typeof(SystemSettingInfoDTO).IsAssignableFrom(typeToConvert);
        }

        public override SystemSettingInfoDTO Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            string propertyName;
            // String properties missing from the JSON stay empty, and a missing ListPages stays
            // null.
            string selectedListPageKey = "";
            string selectedGroupKey = "";
            List<ListPageSettingInfoDTO>? listPages = null;
            string applyLicenseResult = "";

            while (reader.Read())
            {
                // If we read `JsonTokenType.EndObject`, that means we read the entire object already.
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return new SystemSettingInfoDTO()
                    {
                        SelectedGroupKey = selectedGroupKey,
                        SelectedListPageKey = selectedListPageKey,
                        ApplyLicenseResult = applyLicenseResult,
                        ListPages = listPages
                    };
                }

                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    propertyName = reader.GetString();
                    // Moves onto the value so that each case reads the value token directly.
                    reader.Read();

                    switch (propertyName)
                    {
                        case "SelectedListPageKey":
                            // The ! only silences nullable warnings; a JSON null value is stored
                            // as null.
                            selectedListPageKey = reader.GetString()!;
                            break;
                        case "SelectedGroupKey":
                            selectedGroupKey = reader.GetString()!;
                            break;
                        case "ApplyLicenseResult":
                            applyLicenseResult = reader.GetString()!;
                            break;
                        case "ListPages":
                            listPages = JsonSerializer.Deserialize<List<ListPageSettingInfoDTO>?>(ref reader, options)!;
                            break;
                        default:
                            // Unknown properties are skipped together with any nested value.
                            reader.Skip();
                            break;
                    }
                }
            }

            // The input ended before the object's closing brace.
            throw new JsonException();
        }

        public override void Write(
            Utf8JsonWriter writer,
            SystemSettingInfoDTO value,
            JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WriteString("SelectedListPageKey", value.SelectedListPageKey);
            writer.WriteString("SelectedGroupKey", value.SelectedGroupKey);

            // ListPages is written through the serializer, so a null list becomes JSON null.
            writer.WritePropertyName("ListPages");
            JsonSerializer.Serialize(writer, value.ListPages, options);

            writer.WriteString("ApplyLicenseResult", value.ApplyLicenseResult);

            writer.WriteEndObject();
        }
    }
}
