/*
 * Serializable after-sales setting holding a list of choices and the chosen value; GetObjectData
 * writes the base entries first, then Items and Value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ChoiceParameterInfo : NameItemSettingInfo
    {
        public List<string> Items { get; set; }

        public string Value { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Items", Items);
            info.AddValue("Value", Value);
        }
    }
}
