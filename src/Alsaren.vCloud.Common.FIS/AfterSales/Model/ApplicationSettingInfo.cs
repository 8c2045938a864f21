/*
 * Serializable record of an id and name plus preferred, user-defined and hidden flags.
 * GetObjectData stores each of the five properties under a key equal to its property name.
 */
using System;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ApplicationSettingInfo : ISerializable
    {
        public string Id { get; set; }

        public string Name { get; set; }
        public bool IsPreferred { get; set; }

        public bool IsUserDefined { get; set; }

        public bool IsHidden { get; set; }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Id", Id);
            info.AddValue("Name", Name);
            info.AddValue("IsPreferred", IsPreferred);
            info.AddValue("IsUserDefined", IsUserDefined);
            info.AddValue("IsHidden", IsHidden);
        }
    }
}
