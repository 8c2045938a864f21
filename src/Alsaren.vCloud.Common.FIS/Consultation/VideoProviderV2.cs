/*
 * Abstract base for the newer providers. Subclass frames pass through UpdateFrame and become
 * VideoFrameArrived events that carry one reused argument bound to the member info. The base also
 * owns a PushHeartRateKeeperV2 built from a token, a consultation code, an interval and an
 * ILiveConsultationService. Callers start the keeper, may switch its consultation code while it
 * exists, and receive Offlined when it reports offline. Subclasses release the keeper from Dispose
 * through DisposeConnectionKeeper.
 */
using System;
using WingInterfaceLibrary.LiveConsultation;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Consultation.Interface;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;
using Alsaren.vCloud.Common.FIS.LiveVideos;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    /// <summary>
    /// 视频帧提供者
    /// </summary>
    public abstract class VideoProviderV2 : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and reused by every UpdateFrame, so a handler that keeps
        /// the argument sees it change with the next frame.
        /// </summary>
        private readonly ConsultationVideoFrameData _consultationVideoFrameData;
        private PushHeartRateKeeperV2 _connectionKeeper;
        private readonly object _connectionKeeperLock = new object();

        protected ConsultationMemberInfo _consultationMemberInfo;
        protected bool _disposed;

        public ConsultationMemberInfo ConsultationMemberInfo
        {
            get { return _consultationMemberInfo; }
            set { _consultationMemberInfo = value; }
        }
        public VideoProviderV2(ConsultationMemberInfo consultationMemberInfo)
        {
            _consultationMemberInfo = consultationMemberInfo;
            _consultationVideoFrameData = new ConsultationVideoFrameData(null, _consultationMemberInfo);
        }

        /// <summary>
        /// Raises the event synchronously on the caller's thread. With no subscribers the frame is
        /// only stored.
        /// </summary>
        protected void UpdateFrame(CPVideoFrameData data)
        {
            _consultationVideoFrameData.VideoFrameData = data;
            VideoFrameArrived?.Invoke(this, _consultationVideoFrameData);
        }

        /// <summary>
        /// 启动维持会诊链接的心跳 Connection Keeper
        /// </summary>
        public void StartConsultationConnectionKeeper(string token, string consultationCode, int heartRateInterval, ILiveConsultationService liveConsultationService)
        {
            // The keeper is built, subscribed and started under the lock, so
            // ChangeConsultationCode sees either no keeper or one that is already started.
            lock (_connectionKeeperLock)
            {
                _connectionKeeper = new PushHeartRateKeeperV2(token, consultationCode, heartRateInterval, liveConsultationService);
                _connectionKeeper.Offlined += OnOfflined;
                _connectionKeeper.Start();
            }
        }

        public void ChangeConsultationCode(string consultationCode)
        {
            lock (_connectionKeeperLock)
            {
                // Ignored before StartConsultationConnectionKeeper has run and after
                // DisposeConnectionKeeper has cleared the keeper.
                if (_connectionKeeper != null)
                {
                    _connectionKeeper.SetHeartRateCode(consultationCode);
                    Logger.WriteLineInfo($"Consultation Connection Keeper Change Consultation Code {consultationCode}");
                }
            }
        }

        private void OnOfflined(object sender, EventArgs e)
        {
            Offlined?.Invoke(this, e);
            Logger.WriteLineInfo($"Connection keeper offline ");
        }

        /// <summary>
        /// 停止维持会诊链接的心跳 Connection Keeper
        /// </summary>
        internal void DisposeConnectionKeeper()
        {
            // Detaches the handler before Stop and clears the field, so a repeat call, or a later
            // ChangeConsultationCode, does nothing.
            if (_connectionKeeper != null)
            {
                _connectionKeeper.Offlined -= OnOfflined;
                _connectionKeeper.Stop();
                _connectionKeeper = null;
            }
        }

        public abstract void Dispose();
        public event EventHandler Offlined;
        /// <summary>
        /// 获取到视频的通知
        /// </summary>
        public event EventHandler<ConsultationVideoFrameData> VideoFrameArrived;
    }
}
