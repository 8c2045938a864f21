namespace Alsaren.vCloud.Common.FIS.Consultation
{
    public class ConsultationSubscriberInfo
    {
        public string Id { get; set; }
        public string RoomId { get; set; }
    }
}
