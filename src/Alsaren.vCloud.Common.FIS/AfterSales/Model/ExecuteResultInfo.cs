/*
 * Serializable result type with no members, so it carries no data of its own.
 */
using System;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    [Serializable()]
    public class ExecuteResultInfo
    {
    }
}
