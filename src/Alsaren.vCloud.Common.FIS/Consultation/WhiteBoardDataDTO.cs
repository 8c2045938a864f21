/*
 * JSON shape of one whiteboard data record: System.Text.Json maps the short names, such as u_Id
 * and l_Id, onto these string properties, including isClear.
 */
namespace Alsaren.vCloud.Common.FIS.Consultation
{
    using System.Text.Json.Serialization;
    public class WhiteBoardDataDTO
    {
        [JsonPropertyName("u_Id")] public string UserId { get; set; }

        [JsonPropertyName("l_Id")] public string LineId { get; set; }

        [JsonPropertyName("color")] public string Color { get; set; }

        [JsonPropertyName("points")] public string Points { get; set; }

        [JsonPropertyName("isClear")] public string IsClear { get; set; }

        public WhiteBoardDataDTO()
        {
        }
    }
}
