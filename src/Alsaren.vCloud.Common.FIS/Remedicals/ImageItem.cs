namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    /// <summary>
    /// 影像信息
    /// </summary>
    public class ImageItem
    {
        /// <summary>
        /// 平面: 
        /// 1->全屏 
        /// 2->Dual
        /// 3,4,5,6,7,8->Quad
        /// 10->动图
        /// 11->视频
        /// </summary>
        public int ImgType { get; set; }
        public string FilePath { get; set; }

        /// <summary>
        /// Both values are stored unchanged. imgType is not checked against the codes listed on
        /// ImgType.
        /// </summary>
        public ImageItem(int imgType, string filePath)
        {
            ImgType = imgType;
            FilePath = filePath;
        }
    }
}
