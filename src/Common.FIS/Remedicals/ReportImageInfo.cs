using System.Collections.Generic;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    public class ReportImageInfo
    {
        public List<byte[]> ReportImages { get; set; }
        public string ShareUrl { get; set; }
        public ReportImageInfo()
        {
            ReportImages = new List<byte[]>();
        }
    }
}
