/*
 * Groups a list of printers with an execute result and serializes both under their property names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class PrinterSettingInfo : ISerializable
    {
        public List<PrinterInfo> Printers { get; set; }

        public ExecuteResultInfo ExecuteResult { get; set; }
        /// <summary>
        /// Values are stored by key, so a null list or result is recorded as null rather than
        /// omitted.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Printers", Printers);
            info.AddValue("ExecuteResult", ExecuteResult);
        }
    }
}
