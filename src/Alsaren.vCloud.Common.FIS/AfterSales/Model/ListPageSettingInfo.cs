/*
 * Serializable page setting holding a list of GroupSettingInfo groups, written as one "Groups"
 * entry after the base entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ListPageSettingInfo : NameItemSettingInfo
    {
        public List<GroupSettingInfo> Groups { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Groups", Groups);
        }
    }
}
