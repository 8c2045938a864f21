/*
 * Pairs one video frame with the consultation member it belongs to. The member is fixed at
 * construction, while the frame can be replaced later.
 */
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    public class ConsultationVideoFrameData
    {
        public CPVideoFrameData VideoFrameData { get; set; }
        public ConsultationMemberInfo ConsultationMemberInfo { get; }

        public ConsultationVideoFrameData(CPVideoFrameData videoFrameData, ConsultationMemberInfo meetingMemberInfo)
        {
            VideoFrameData = videoFrameData;
            ConsultationMemberInfo = meetingMemberInfo;
        }
    }
}
