// Stands in for Alsaren.vCloud.FIS.CrossPlatform.Common (not served by any registry): flags shared by the SDK's parts, the
// platform the SDK runs on, and the log-writer interface.
using System;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common
{
    public partial class CommonParameter
    {
        public static CommonParameter Instance { get; } = new CommonParameter();

        /// <summary>Whether the host is a Sonopost device (set by the host).</summary>
        public bool IsSonopost { get; set; }

        /// <summary>Where the device stands in logging on to the server (set by the terminal).</summary>
        public EnumDeviceStatus DeviceStatus { get; set; }

        /// <summary>Whether the terminal has released its features.</summary>
        public bool IsFeatureReleased { get; set; }
    }

    public partial class CrossPlatformHelper
    {
        public static CrossPlatformHelper Instance { get; } = new CrossPlatformHelper();

        public EnumPlatform Platform { get; } = OperatingSystem.IsWindows() ? EnumPlatform.Windows
            : OperatingSystem.IsIOS() ? EnumPlatform.IOS
            : OperatingSystem.IsAndroid() ? EnumPlatform.Android
            : OperatingSystem.IsMacOS() ? EnumPlatform.MacOS
            : EnumPlatform.Linux;
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Enum
{
    public enum EnumPlatform
    {
        Windows,
        IOS,
        Android,
        MacOS,
        Linux,
        Native
    }

    public enum EnumDeviceStatus
    {
        WaitForStart,
        Connecting,
        Connected,
        FaildStop,
        Logouting,
        LogOut
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Log.Interface
{
    public interface ILogWriter
    {
        void WriteLineDebug(string msg);

        void WriteLineError(string msg);

        void WriteLineInfo(string msg);

        void WriteLineVerbose(string msg);

        void WriteLineWarn(string msg);
    }
}
