/*
 * Serializable setting item holding one string Value, written after the base class's entries.
 */
using System;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class StringParameterInfo : NameItemSettingInfo
    {
        public string Value { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Value", Value);
        }
    }
}
