/*
 * Serializable setting item with a command description, which is written to SerializationInfo
 * after the base class's own entries.
 */
using System;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class CommandSettingInfo : NameItemSettingInfo
    {
        public string CommandDescription { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("CommandDescription", CommandDescription);
        }
    }
}
