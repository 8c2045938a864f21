/*
 * Serializable probe entry holding a name, a list of application name strings and a parallel list
 * of ApplicationSettingInfo records; GetObjectData writes all three by property name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ProbeInfo : ISerializable
    {
        public string Name { get; set; }

        public List<string> Applications { get; set; }

        public List<ApplicationSettingInfo> ApplicationInfos { get; set; }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("Applications", Applications);
            info.AddValue("ApplicationInfos", ApplicationInfos);
        }
    }
}
