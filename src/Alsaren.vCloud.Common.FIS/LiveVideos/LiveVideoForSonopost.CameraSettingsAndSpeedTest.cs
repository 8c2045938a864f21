/*
 * Part of LiveVideoForSonopost that handles device settings and speed testing; both methods take
 * _locker to read the shared device list. ChangeCameraSettings sets the microphone, the mute state
 * and the preview camera, while StartSpeedTest sizes a separate LiveClient from the Main channel
 * device.
 */
using System.Linq;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    internal partial class LiveVideoForSonopost
    {
        /// <summary>
        /// <see cref="ILiveVideo.ChangeCameraSettings"/>
        /// Sonopost的推流通道由<see cref="ChangeCameraSettingsForSonopost"/>给出，此处切换麦克风、静音及所选摄像头的预览
        /// </summary>
        public void ChangeCameraSettings(bool enableCameraLive, string cameraId, string micId, bool showPreviewImage, bool enableLiveVideo, bool isMute)
        {
            lock (_locker)
            {
                if (!enableCameraLive) //关闭摄像头推送,就不需要摄像头图像
                {
                    // Besides dropping the camera and its preview, turning camera live off forces
                    // mute, whatever isMute was passed.
                    cameraId = null;
                    showPreviewImage = false;
                    isMute = true;
                }

                _micDeviceId = micId;
                // SetMute is called only on a change, so repeated calls with the same mute value
                // leave the pusher alone.
                if (_isMute != isMute)
                {
                    _isMute = isMute;
                    _liveVideoPusherManager.SetMute(isMute);
                }

                CPVideoDeviceInfo info = _currentVideoDeviceInfoList.FirstOrDefault(x => x.Id == cameraId);
                // A preview needs a device found in _currentVideoDeviceInfoList; an id that is not
                // in the list stops the preview instead.
                if (showPreviewImage && info != null)
                {
                    //如果正在预览且相机Id与当前不符时，停止预览
                    if (info.Id != _oldPreviewCameraId && _previewManager.IsPreviewing)
                    {
                        _previewManager.StopPreview(true);
                    }
                    // Recorded so the next call can tell a camera switch from the same camera;
                    // StartPreview still runs again for the same camera.
                    _oldPreviewCameraId = info.Id;
                    _previewManager.StartPreview(info.Id, info.Width, info.Height, info.FrameRate, info.Category);
                }
                else
                {
                    _previewManager.StopPreview(true);
                }
                Logger.WriteLineInfo($"LiveVideoForSonopost ChangeCameraSettings Camera:{cameraId},Mic:{micId},Preview:{showPreviewImage},Mute:{isMute}");
            }
        }

        /// <summary>
        /// <see cref="ILiveVideo.StartSpeedTest"/>
        /// 同<see cref="LiveVideo"/>由<see cref="LiveClient"/>测速，画面大小取主通道设备的大小
        /// </summary>
        public bool StartSpeedTest()
        {
            CPVideoDeviceInfo main;
            lock (_locker)
            {
                // With no Main device, the test runs at a width and height of 0.
                main = _currentVideoDeviceInfoList.FirstOrDefault(x => x.Category == EnumLiveChannelCategory.Main);
            }
            //测速用的LiveClient不推流，不调用Dispose（Dispose会停止全局的推流配置）
            return new LiveClient(_leaf, main?.Width ?? 0, main?.Height ?? 0).StartSpeedTest();
        }
    }
}
