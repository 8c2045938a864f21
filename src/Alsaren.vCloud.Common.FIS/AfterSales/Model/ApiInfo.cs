/*
 * Recursive node carrying an execute flag, description texts, a display value and a values map
 * string, with Children holding nested nodes of the same type. It is marked for binary-style
 * serialization and writes its six properties under their own names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ApiInfo : ISerializable
    {
        public bool CanExecute { get; set; }

        public List<ApiInfo> Children { get; set; }

        public string Description { get; set; }

        public string DisplayValue { get; set; }

        public string ParentDescription { get; set; }

        public string ValuesMapString { get; set; }

        /// <summary>
        /// Virtual so derived classes can add their own values after calling this one; Children is
        /// added as the list object, so nested nodes are serialized with it.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("CanExecute", CanExecute);
            info.AddValue("Children", Children);
            info.AddValue("Description", Description);
            info.AddValue("DisplayValue", DisplayValue);
            info.AddValue("ParentDescription", ParentDescription);
            info.AddValue("ValuesMapString", ValuesMapString);
        }
    }
}
