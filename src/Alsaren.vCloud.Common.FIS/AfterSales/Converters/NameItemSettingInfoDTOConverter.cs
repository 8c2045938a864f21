/*
 * Reads and writes NameItemSettingInfoDTO and its derived setting types as flat JSON objects that
 * carry no type field. Write emits the subtype's own properties first and then Name and Key. Read
 * walks the object's properties, works out the concrete subtype from which property names and
 * value kinds appear, and builds that subtype when the closing brace arrives. Some of these
 * inferences depend on what was already seen, so Read relies on the property order that Write
 * produces. Nested lists go back through JsonSerializer with the same options, so items inside
 * groups and pages are handled recursively.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using WingInterfaceLibrary.DTO.Device;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Converters
{
    internal class NameItemSettingInfoDTOConverter : JsonConverter<NameItemSettingInfoDTO>
    {
        public override bool CanConvert(Type typeToConvert)
        {
            // Accepts the base type and any type derived from it, so a property declared as
            // FeatureItemInfoDTO is also routed here. Read still picks the concrete type from the
            // JSON, not from typeToConvert.
            return typeof(NameItemSettingInfoDTO).IsAssignableFrom(typeToConvert);
        }

        public override NameItemSettingInfoDTO Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // The reader must sit on the object's opening brace; any other token is rejected.
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            // Holds the subtype inferred so far and is updated as discriminating properties are
            // read. Default means none has been seen, which yields a plain NameItemSettingInfoDTO.
            EnumNameItemType nameItemTypeTemp = EnumNameItemType.Default;
            string? propertyName;

            // Collected values start empty, so a property missing from the JSON leaves its field
            // as an empty string, false or a null list.
            string key = "";
            string name = "";
            string details = "";
            string status = "";

            string stringValue = "";
            bool boolValue = false;

            string commandDescription = "";
            string additionalCommandDescription = "";
            string resultData = "";

            List<string>? itemList = null;
            List<NameItemSettingInfoDTO>? nameItemInfoDTOList = null;
            List<GroupSettingInfoDTO>? groupSettingInfoDTOList = null;


            // Nested lists are consumed whole by Deserialize and unknown values by Skip, so an
            // EndObject reached here normally closes this object.
            while (reader.Read())
            {
                // If we read `JsonTokenType.EndObject`, that means we read the entire object already.
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    // The last inferred subtype wins, and each case copies only the fields that
                    // subtype carries. For example, a Status collected alongside a boolean Value
                    // is dropped when the bool case is chosen.
                    switch (nameItemTypeTemp)
                    {
                        case EnumNameItemType.FeatureItemInfo:
                            return new FeatureItemInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                Details = details,
                                Status = status
                            };
                        // ApplyLicenseDescription and CommandDescription share the
                        // commandDescription variable; which DTO receives it depends on the
                        // inferred subtype.
                        case EnumNameItemType.ApplyLicenseInfo:
                            return new ApplyLicenseInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                ApplyLicenseDescription = commandDescription
                            };
                        case EnumNameItemType.BoolParameterInfo:
                            return new BoolParameterInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                Value = boolValue
                            };
                        case EnumNameItemType.StringParameterInfo:
                            return new StringParameterInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                Value = stringValue
                            };
                        case EnumNameItemType.ChoiceParameterInfo:
                            return new ChoiceParameterInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                Value = stringValue,
                                Items = itemList
                            };
                        case EnumNameItemType.GroupSettingInfo:
                            return new GroupSettingInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                Items = nameItemInfoDTOList
                            };
                        case EnumNameItemType.ListPageSettingInfo:
                            return new ListPageSettingInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                Groups = groupSettingInfoDTOList
                            };
                        case EnumNameItemType.CommandSettingInfo:
                            return new CommandSettingInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                CommandDescription = commandDescription
                            };
                        // Result together with Groups gives a command result page, while Groups
                        // alone gives a list page.
                        case EnumNameItemType.CommandResultPageSettingInfo:
                            return new CommandResultPageSettingInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                Groups = groupSettingInfoDTOList,
                                Result = resultData,
                            };
                        case EnumNameItemType.ExtendCommandSettingInfo:
                            return new ExtendCommandSettingInfoDTO()
                            {
                                Key = key,
                                Name = name,
                                Value = stringValue,
                                AdditionalDescription = additionalCommandDescription
                            };
                        // No discriminating property was seen. For example, {"Key":"k","Name":"n"}
                        // gives the base type with just those two values.
                        default:
                            return new NameItemSettingInfoDTO()
                            {
                                Key = key,
                                Name = name
                            };
                    }
                }

                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    propertyName = reader.GetString();
                    // Advances from the property name onto its value, so every case below starts
                    // at the value token.
                    reader.Read();

                    switch (propertyName)
                    {
                        case "Status":
                            nameItemTypeTemp = EnumNameItemType.FeatureItemInfo;
                            // Status and Details both mark a feature item. The ! only silences
                            // nullable warnings, so a JSON null value still stores null.
                            status = reader.GetString()!;
                            break;
                        case "Details":
                            nameItemTypeTemp = EnumNameItemType.FeatureItemInfo;
                            details = reader.GetString()!;
                            break;
                        case "Key":
                            key = reader.GetString()!;
                            break;
                        case "Name":
                            name = reader.GetString()!;
                            break;
                        case "ApplyLicenseDescription":
                            nameItemTypeTemp = EnumNameItemType.ApplyLicenseInfo;
                            commandDescription = reader.GetString()!;
                            break;
                        case "Value":
                            // A JSON true or false marks a bool parameter. A string or null marks
                            // a string parameter, unless AdditionalDescription has already marked
                            // an extended command, which also has a string Value. Other value
                            // kinds change nothing.
                            if (reader.TokenType is JsonTokenType.False || reader.TokenType is JsonTokenType.True)
                            {
                                nameItemTypeTemp = EnumNameItemType.BoolParameterInfo;
                                boolValue = reader.GetBoolean();
                            }
                            else if (reader.TokenType is JsonTokenType.String || reader.TokenType is JsonTokenType.Null)
                            {
                                nameItemTypeTemp = nameItemTypeTemp == EnumNameItemType.ExtendCommandSettingInfo ? nameItemTypeTemp : EnumNameItemType.StringParameterInfo;
                                stringValue = reader.GetString()!;
                            }
                            break;
                        case "Items":
                            // Items is ambiguous. If no type-specific property came first, it is
                            // read as a group's nested item list; otherwise it is read as a choice
                            // parameter's string list. Trace: Write emits a choice as Value then
                            // Items, so Value sets StringParameterInfo and Items then switches it
                            // to ChoiceParameterInfo. A group writes Items first, while the type
                            // is still Default. Reordering Write would swap these readings.
                            if (nameItemTypeTemp == EnumNameItemType.Default)
                            {
                                nameItemTypeTemp = EnumNameItemType.GroupSettingInfo;
                                nameItemInfoDTOList = JsonSerializer.Deserialize<List<NameItemSettingInfoDTO>?>(ref reader, options)!;
                            }
                            else
                            {
                                nameItemTypeTemp = EnumNameItemType.ChoiceParameterInfo;
                                itemList = JsonSerializer.Deserialize<List<string>?>(ref reader, options)!;
                            }
                            break;
                        case "Groups":
                            // Groups keeps the command result page type if an earlier Result set
                            // it, and otherwise marks a list page; Write emits Result before
                            // Groups so that this holds.
                            nameItemTypeTemp = nameItemTypeTemp == EnumNameItemType.CommandResultPageSettingInfo ? nameItemTypeTemp : EnumNameItemType.ListPageSettingInfo;
                            groupSettingInfoDTOList = JsonSerializer.Deserialize<List<GroupSettingInfoDTO>?>(ref reader, options)!;
                            break;
                        case "CommandDescription":
                            nameItemTypeTemp = EnumNameItemType.CommandSettingInfo;
                            commandDescription = reader.GetString()!;
                            break;
                        case "Result":
                            nameItemTypeTemp = EnumNameItemType.CommandResultPageSettingInfo;
                            resultData = reader.GetString()!;
                            break;
                        case "AdditionalDescription":
                            nameItemTypeTemp = EnumNameItemType.ExtendCommandSettingInfo;
                            additionalCommandDescription = reader.GetString()!;
                            break;
                        default:
                            // Unknown properties are skipped together with any nested object or
                            // array value.
                            reader.Skip();
                            break;
                    }
                }
            }

            // The input ended before the object's closing brace.
            throw new JsonException();
        }

        /// <summary>
        /// Writes only the properties of the first matching branch, then Name and Key for every
        /// value; a type that matches no branch gets just those two. The order within each branch
        /// is what Read's inference expects, for example a choice's Value before its Items.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, NameItemSettingInfoDTO value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            if (value is FeatureItemInfoDTO)
            {
                writer.WriteString("Details", ((FeatureItemInfoDTO)value).Details);
                writer.WriteString("Status", ((FeatureItemInfoDTO)value).Status);
            }
            else if (value is ApplyLicenseInfoDTO)
            {
                writer.WriteString("ApplyLicenseDescription", ((ApplyLicenseInfoDTO)value).ApplyLicenseDescription);
            }
            else if (value is BoolParameterInfoDTO)
            {
                writer.WriteBoolean("Value", ((BoolParameterInfoDTO)value).Value);
            }
            else if (value is StringParameterInfoDTO)
            {
                writer.WriteString("Value", ((StringParameterInfoDTO)value).Value);
            }
            else if (value is ChoiceParameterInfoDTO)
            {
                writer.WriteString("Value", ((ChoiceParameterInfoDTO)value).Value);
                writer.WritePropertyName("Items");
                JsonSerializer.Serialize(writer, ((ChoiceParameterInfoDTO)value).Items, options);
            }
            else if (value is GroupSettingInfoDTO)
            {
                writer.WritePropertyName("Items");
                JsonSerializer.Serialize(writer, ((GroupSettingInfoDTO)value).Items, options);
            }
            else if (value is ListPageSettingInfoDTO and not CommandResultPageSettingInfoDTO)
            {
                // Command result pages are excluded from this branch so that they fall through to
                // the later branch, which also writes Result.
                writer.WritePropertyName("Groups");
                JsonSerializer.Serialize(writer, ((ListPageSettingInfoDTO)value).Groups, options);
            }
            else if (value is CommandSettingInfoDTO)
            {
                writer.WriteString("CommandDescription", ((CommandSettingInfoDTO)value).CommandDescription);
            }
            else if (value is CommandResultPageSettingInfoDTO)
            {
                writer.WriteString("Result", ((CommandResultPageSettingInfoDTO)value).Result);
                writer.WritePropertyName("Groups");
                JsonSerializer.Serialize(writer, ((ListPageSettingInfoDTO)value).Groups, options);
            }
            else if (value is ExtendCommandSettingInfoDTO)
            {
                writer.WriteString("AdditionalDescription", ((ExtendCommandSettingInfoDTO)value).AdditionalDescription);
                writer.WriteString("Value", ((ExtendCommandSettingInfoDTO)value).Value);
            }

            // Name and Key come last; Read never uses them to infer the type, so their position
            // does not affect it.
            writer.WriteString("Name", value.Name);
            writer.WriteString("Key", value.Key);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Discriminator used only inside Read to remember which subtype the properties seen so far
        /// point to.
        /// </summary>
        private enum EnumNameItemType
        {
            Default,
            FeatureItemInfo,
            ApplyLicenseInfo,
            BoolParameterInfo,
            StringParameterInfo,
            ChoiceParameterInfo,
            GroupSettingInfo,
            ListPageSettingInfo,
            CommandSettingInfo,
            CommandResultPageSettingInfo,
            ExtendCommandSettingInfo
        }
    }
}
