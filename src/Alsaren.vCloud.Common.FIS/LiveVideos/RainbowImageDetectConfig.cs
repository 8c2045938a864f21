/*
 * Holds settings for detecting a rainbow picture: an on/off switch, several interval times before
 * and after enabling or disabling it, a scan interval, and the list of currently open capture
 * devices.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using SkiaSharp;
using Alsaren.vCloud.Common.FIS.Remedicals;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    /// <summary>
    /// A plain property bag with no logic or validation. Unset values default to false and zero,
    /// and CaptureCardList defaults to null, so readers must check it before iterating.
    /// </summary>
    public class RainbowImageDetectConfig
    {
        /// <summary>
        /// 是否检测彩虹画面
        /// </summary>
        public bool IsDetectRainbowImage { get; set; }
        /// <summary>
        /// 关闭远端主窗口彩虹画面的时间
        /// </summary>
        public int BeforeDisableIntervalTime { get; set; }
        /// <summary>
        /// 开启彩虹画面的时间
        /// </summary>
        public int BeforeEnableIntervalTime { get; set; }
        /// <summary>
        /// 打开彩虹画面用户的时间
        /// </summary>
        public int AfterEnableIntervalTime { get; set; }
        /// <summary>
        /// 设置彩虹检测扫描时间
        /// </summary>
        public int ScanIntervalTime { get; set; }
        /// <summary>
        /// 当前打开的视频设备信息
        /// </summary>
        public List<string> CaptureCardList { get; set; }
    }
}
