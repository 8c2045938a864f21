/*
 * Builds the command-line argument string for a separate push process. The abstract base holds the
 * shared settings, fills the read-only ones from its constructors and supplies the mode text and a
 * quoting helper. The two subclasses fix the mode to Screen or Camera and each formats
 * ToArguments. PushUrl and ShouldPushData are not set by any constructor, so they must be assigned
 * before ToArguments, or they go out as empty quotes and False.
 */
using System.Diagnostics;
using System.Text;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    public abstract class PushConfiguration
    {
        /// <summary>
        /// Implementations return the whole argument line: the quoted push URL first, then
        /// /p:key=value pairs.
        /// </summary>
        public abstract string ToArguments();


        #region Property

        /// <summary>
        /// 推流地址
        /// </summary>
        public string PushUrl { get; set; }
        /// <summary>
        /// 推流模式
        /// </summary>
        public PushMode Mode { get; }
        /// <summary>
        /// 麦克风硬件ID
        /// </summary>
        public string MicHardwarePath { get; set; }
        /// <summary>
        /// 分辨率
        /// </summary>
        public ResolutionMode Resolution { get; set; }
        /// <summary>
        /// 推流端日志的路径
        /// </summary>
        public string PushAppLogPath { get; }
        /// <summary>
        /// 是否获取图像
        /// </summary>
        public bool EnablePreviewImage { get; }
        /// <summary>
        /// 是否显示图像，默认false
        /// </summary>
        public bool ShowPreviewImage { get; set; }
        /// <summary>
        /// 是否直接传输数据
        /// </summary>
        public bool ShouldPushData { get; set; }

        /// <summary>
        /// 摄像头硬件ID
        /// </summary>
        public string CameraHardwarePath { get; set; }

        #endregion

        #region Constructor
        /// <summary>
        /// The first three constructors leave PushAppLogPath null, which ToArguments writes as
        /// empty quotes; both subclasses use the last constructor.
        /// </summary>
        protected PushConfiguration(PushMode mode, bool enablePreviewImage, bool showPreviewImage)
        {
            Mode = mode;
            EnablePreviewImage = enablePreviewImage;
            ShowPreviewImage = showPreviewImage;

        }
        protected PushConfiguration(PushMode mode, string micHardwarePath, bool enablePreviewImage, bool showPreviewImage)
        {
            Mode = mode;
            MicHardwarePath = micHardwarePath;
            EnablePreviewImage = enablePreviewImage;
            ShowPreviewImage = showPreviewImage;
        }
        protected PushConfiguration(PushMode mode, string micHardwarePath, ResolutionMode rMode, bool enablePreviewImage, bool showPreviewImage)
        {
            Mode = mode;
            MicHardwarePath = micHardwarePath;
            Resolution = rMode;
            EnablePreviewImage = enablePreviewImage;
            ShowPreviewImage = showPreviewImage;
        }
        protected PushConfiguration(PushMode mode, string micHardwarePath, ResolutionMode rMode,string pushAppLogPath = "", bool enablePreviewImage = false, bool showPreviewImage = false)
        {
            Mode = mode;
            MicHardwarePath = micHardwarePath;
            Resolution = rMode;
            EnablePreviewImage = enablePreviewImage;
            ShowPreviewImage = showPreviewImage;
            PushAppLogPath = pushAppLogPath;
        }
        #endregion



        #region Private Method Member

        /// <summary>
        /// 根据推流模式获取字符串
        /// </summary>
        /// <returns></returns>
        protected string GetModeString()
        {
            // Any mode other than Screen is written as Camera.
            return this.Mode == PushMode.Screen ? "Screen" : "Camera";
        }

        /// <summary>
        /// 转义放入双引号内的命令行参数值
        /// </summary>
        /// <param name="value">参数值</param>
        /// <returns></returns>
        protected static string EscapeArgument(string value)
        {
            // Null or empty input is returned as is; inside the interpolated strings both become
            // an empty quoted value.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var builder = new StringBuilder();
            var backslashCount = 0;
            // Backslashes are counted rather than copied, because their meaning depends on what
            // follows: before a quote each one is doubled and one more escapes the quote, while
            // before any other character they are kept unchanged.
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashCount++;
                    continue;
                }
                if (c == '"')
                {
                    // For example, one backslash followed by a quote becomes three backslashes and
                    // the quote, which a parser reads back as one backslash and a literal quote.
                    builder.Append('\\', backslashCount * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashCount);
                }
                backslashCount = 0;
                builder.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote the caller
            // adds; a path ending in one backslash ends in two.
            builder.Append('\\', backslashCount * 2);
            return builder.ToString();
        }

        #endregion
    }

    /// <summary>
    /// 多分辨率[多进程]推送端屏幕配置（主路和CH1用）
    /// </summary>
    public class ScreenPushConfiguration : PushConfiguration
    {
        public ScreenPushConfiguration(ResolutionMode rMode,string cameraHardwarePath, string micHardwarePath = "", string pushLogPath="", bool enablePreviewImage = false, bool showPreviewImage = false) : base(PushMode.Screen, micHardwarePath, rMode, pushLogPath, enablePreviewImage, showPreviewImage)
        {
            // The camera path is stored in the base property, which this class's ToArguments
            // reads.
            this.CameraHardwarePath = cameraHardwarePath;
        }
        /// <summary>
        /// 转为命令
        /// </summary>
        /// <returns></returns>
        public override string ToArguments()
        {
            // pid passes this process's id; booleans are written as True or False, and the
            // resolution is written as its enum name in quotes.
            return $"\"{EscapeArgument(this.PushUrl)}\" /p:plp=\"{EscapeArgument(this.PushAppLogPath)}\" /p:m={this.GetModeString()} /p:vdp=\"{EscapeArgument(this.CameraHardwarePath)}\" /p:adp=\"{EscapeArgument(this.MicHardwarePath)}\" /p:irm=\"{this.Resolution}\" /p:pid={Process.GetCurrentProcess().Id} /p:epi={this.EnablePreviewImage} /p:spi={this.ShowPreviewImage} /p:spd={this.ShouldPushData}";
        }
    }
    /// <summary>
    /// 多分辨率[多进程]推送端摄像头配置（通道1/2/3）
    /// </summary>
    public class CameraPushConfiguration : PushConfiguration
    {
        /// <summary>
        /// 摄像头硬件ID
        /// </summary>
        public new string CameraHardwarePath { get; set; }

        public CameraPushConfiguration(string cameraHardwarePath, ResolutionMode rMode, string micHardwarePath = "", string pushLogPath = "", bool enablePreviewImage = false,
            bool showPreviewImage = false) : base(PushMode.Camera, micHardwarePath, rMode, pushLogPath, enablePreviewImage, showPreviewImage)
        {
            // This sets the property this class declares with new, which hides the base one, so
            // the base CameraHardwarePath stays unset for this type.
            this.CameraHardwarePath = cameraHardwarePath;
        }
        /// <summary>
        /// 转为命令
        /// </summary>
        /// <returns></returns>
        public override string ToArguments()
        {
            // Here CameraHardwarePath resolves to this class's own property; otherwise the line
            // differs from the screen form only in the order of vdp, irm and adp.
            return $"\"{EscapeArgument(this.PushUrl)}\" /p:plp=\"{EscapeArgument(this.PushAppLogPath)}\" /p:m={this.GetModeString()} /p:vdp=\"{EscapeArgument(this.CameraHardwarePath)}\" /p:irm=\"{Resolution}\" /p:adp=\"{EscapeArgument(this.MicHardwarePath)}\"  /p:pid={Process.GetCurrentProcess().Id} /p:epi={this.EnablePreviewImage} /p:spi={this.ShowPreviewImage} /p:spd={this.ShouldPushData}";
        }
    }
}
