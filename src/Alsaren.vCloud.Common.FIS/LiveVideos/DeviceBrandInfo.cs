/*
 * Groups recommended-resolution entries under one brand; the model list starts empty and callers
 * fill it after construction.
 */
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    public class DeviceBrandInfo
    {
        public string Brand { get; }
        
        public IList<DeviceRecommandResolution> Models { get; }

        public DeviceBrandInfo(string brand)
        {
            Brand = brand;
            Models = new List<DeviceRecommandResolution>();
        }
    }
}
