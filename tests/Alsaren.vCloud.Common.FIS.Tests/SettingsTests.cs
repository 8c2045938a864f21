/*
 * Checks that the system-settings JSON survives a round trip. DTOConverter reads the text into
 * typed parameter infos, and serializing the converted DTO with five custom converters must give
 * back the exact same string. A second pass adds unknown properties, one at the top level and one
 * inside an item, and expects them gone from the output.
 */
using System.Text.Json;
using Alsaren.vCloud.Common.FIS.AfterSales.Converters;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;
using Alsaren.vCloud.Common.FIS.Helper;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    public class SettingsTests
    {
        // The system settings a remote-maintenance user edits, in the order the converters write them.
        private const string Settings = "{\"SelectedListPageKey\":\"system\",\"SelectedGroupKey\":\"general\",\"ListPages\":[{\"Groups\":[{\"Items\":["
            + "{\"Result\":\"Passed\",\"Groups\":[{\"Items\":[{\"Value\":\"5 of 5\",\"Name\":\"Probes\",\"Key\":\"probes\"}],\"Name\":\"Checks\",\"Key\":\"checks\"}],\"Name\":\"Self test\",\"Key\":\"selfTest\"},"
            + "{\"Value\":true,\"Name\":\"Auto freeze\",\"Key\":\"autoFreeze\"},"
            + "{\"Value\":\"Alsaren Hospital\",\"Name\":\"Hospital\",\"Key\":\"hospital\"},"
            + "{\"Value\":\"English\",\"Items\":[\"Chinese\",\"English\"],\"Name\":\"Language\",\"Key\":\"language\"},"
            + "{\"Value\":null,\"Items\":[\"Low\",\"High\"],\"Name\":\"Power\",\"Key\":\"power\"}"
            + "],\"Name\":\"General\",\"Key\":\"general\"}],\"Name\":\"System\",\"Key\":\"system\"}],\"ApplyLicenseResult\":\"\"}";

        [Fact]
        public void SettingsAreReadThroughDTOConverterAndWrittenBack()
        {
            // The asserts pin the type each item must come out as. The one with Result and Groups
            // must be a CommandResultPageSettingInfo, the bool and string values Bool- and
            // StringParameterInfo, and both items with an Items list ChoiceParameterInfo.
            var settings = DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(Settings);

            Assert.Equal("general", settings.SelectedGroupKey);
            var items = settings.ListPages[0].Groups[0].Items;
            var resultPage = Assert.IsType<CommandResultPageSettingInfo>(items[0]);
            Assert.Equal("Passed", resultPage.Result);
            Assert.Equal("5 of 5", Assert.IsType<StringParameterInfo>(resultPage.Groups[0].Items[0]).Value);
            Assert.True(Assert.IsType<BoolParameterInfo>(items[1]).Value);
            Assert.Equal("Alsaren Hospital", Assert.IsType<StringParameterInfo>(items[2]).Value);
            var choice = Assert.IsType<ChoiceParameterInfo>(items[3]);
            Assert.Equal("English", choice.Value);
            Assert.Equal(new[] { "Chinese", "English" }, choice.Items);
            // A choice whose Value is null must stay null rather than take one of its options, and
            // keep both options in their order.
            var unset = Assert.IsType<ChoiceParameterInfo>(items[4]);
            Assert.Null(unset.Value);
            Assert.Equal(new[] { "Low", "High" }, unset.Items);

            // Serializing uses these five converters; the output must equal the constant character
            // for character, so property order and the null Value must come out as they went in.
            var options = new JsonSerializerOptions
            {
                Converters =
                {
                    new NameItemSettingInfoDTOConverter(),
                    new SystemSettingInfoDTOConverter(),
                    new NameItemSettingInfoDTOListConverter(),
                    new ListPageSettingInfoDTOListConverter(),
                    new GroupSettingInfoDTOListConverter(),
                }
            };
            Assert.Equal(Settings, JsonSerializer.Serialize(DTOConverter.ConvertSystemSettingInfoToSystemSettingInfoDTO(settings), options));

            // properties the converters do not know are passed over, whatever their value
            var withUnknown = Settings.Insert(1, "\"Theme\":{\"Colors\":[\"Dark\"]},").Replace("{\"Value\":true,", "{\"Hint\":{\"Lines\":[1]},\"Value\":true,");
            Assert.Equal(Settings, JsonSerializer.Serialize(DTOConverter.ConvertSystemSettingInfoToSystemSettingInfoDTO(DTOConverter.ConvertSystemSettingInfoDTOStringToSystemSettingInfo(withUnknown)), options));
        }
    }
}
