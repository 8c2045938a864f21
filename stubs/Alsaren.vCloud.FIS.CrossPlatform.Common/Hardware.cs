// Stands in for the hardware helpers of Alsaren.vCloud.FIS.CrossPlatform.Common (not served by any registry): the capture
// resolutions of the (generated) capture devices and the capture-card driver set-up.
using System.Collections.Generic;
using Alsaren.FIS.TRTCClient.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Enum
{
    public enum EnumHardwareType
    {
        VideoCapture,
        Camera
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Hardware
{
    public class CameraCaptureCapability
    {
        public int Width { get; }

        public int Height { get; }

        public CameraCaptureCapability(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>A capture device and the sizes it captures.</summary>
    public class HardwareInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public List<CameraCaptureCapability> Capabilities { get; set; }
    }

    public class DriverHelper
    {
        /// <summary>The capture cards whose drivers were set up.</summary>
        public List<string> CaptureCards { get; private set; } = new List<string>();

        public void InitializeCaptureCard(List<string> captureCards)
        {
            CaptureCards = new List<string>(captureCards ?? new List<string>());
        }
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Hardware.Cameras
{
    public class HardwareDetector
    {
        /// <summary>The largest capture size of the device not above the asked one; a generated device captures any size.</summary>
        public CameraCaptureCapability GetMaxResolutionUnderTheSpecial(string deviceId, int width, int height, EnumPusherType pusherType,
            EnumLiveChannelCategory category)
        {
            return new CameraCaptureCapability(width, height);
        }

        /// <summary>The generated device of the kind (a capture card or a camera), with the common capture sizes.</summary>
        public List<HardwareInfo> GetHardwareList(EnumHardwareType type)
        {
            return new List<HardwareInfo>
            {
                new HardwareInfo
                {
                    Id = type.ToString(), Name = type.ToString(),
                    Capabilities = new List<CameraCaptureCapability> { new CameraCaptureCapability(640, 480), new CameraCaptureCapability(1280, 720) }
                }
            };
        }

        /// <summary>Stops the host's camera preview so that a consultation can take the camera. The generated devices are
        /// never previewed through the detector: nothing to stop.</summary>
        public void StopCameraPreview()
        {
        }
    }
}
