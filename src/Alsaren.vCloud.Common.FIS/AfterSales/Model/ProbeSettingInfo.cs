/*
 * Serializable probe setting made of a name and its application settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ProbeSettingInfo : ISerializable
    {
        public string Name { get; set; }

        public List<ApplicationSettingInfo> Applications { get; set; }

        /// <summary>
        /// Implements ISerializable directly rather than deriving from NameItemSettingInfo, so only
        /// Name and Applications are written.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("Applications", Applications);
        }
    }
}
