/*
 * Serializable list of probe settings, plus the active probe and application names and two integer
 * maximums, one for applications and one for user-defined applications. GetObjectData writes all
 * five properties under their own names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ProbeApplicationSettingInfo : ISerializable
    {
        public List<ProbeSettingInfo> Probes { get; set; }

        public string ActiveProbe { get; set; }

        public string ActiveApplication { get; set; }

        /// <summary>
        /// Plain int values, so an unset maximum serializes as 0.
        /// </summary>
        public int MaxNumberForApplication { get; set; }

        public int MaxNumberForApplicationOfUserDefine { get; set; }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Probes", Probes);
            info.AddValue("ActiveProbe", ActiveProbe);
            info.AddValue("ActiveApplication", ActiveApplication);
            info.AddValue("MaxNumberForApplication", MaxNumberForApplication);
            info.AddValue("MaxNumberForApplicationOfUserDefine", MaxNumberForApplicationOfUserDefine);
        }
    }
}
