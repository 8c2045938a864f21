/*
 * Wraps the VideoProviderV2 base for RTC members without adding a frame source of its own, so
 * disposing only stops the heartbeat keeper, once, guarded by the base's _disposed flag.
 */
using WingInterfaceLibrary.LiveConsultation;
using Alsaren.IUS.Common.Log;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    #region vCloud Video Provider

    /// <summary>
    /// RTC视频帧 获取者
    /// </summary>
    public class RtcVideoProviderV2 : VideoProviderV2
    {
        /// <summary>
        /// 视频帧 获取者
        /// </summary>
        public RtcVideoProviderV2(ConsultationMemberInfo consultationMemberInfo)
            : base(consultationMemberInfo)
        {
        }

        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            DisposeConnectionKeeper();
            _disposed = true;
        }
    }

    #endregion
}
