/*
 * Serializable list of probes together with the names of the active probe and active application.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ProbeApplicationInfo : ISerializable
    {
        public List<ProbeInfo> Probes { get; set; }

        public string ActiveProbe { get; set; }

        public string ActiveApplication { get; set; }

        /// <summary>
        /// Values are added in a different order from the property declarations; they are looked up
        /// by key, so the order does not matter.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ActiveProbe", ActiveProbe);
            info.AddValue("ActiveApplication", ActiveApplication);
            info.AddValue("Probes", Probes);
        }
    }
}
