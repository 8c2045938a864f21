/*
 * Serializable list page that adds a Result text; its GetObjectData writes the ListPageSettingInfo
 * entries, including Groups, before Result.
 */
using System;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class CommandResultPageSettingInfo : ListPageSettingInfo
    {
        public string Result { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Result", Result);
        }
    }
}
