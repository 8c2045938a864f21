/*
 * Immutable progress report holding a percentage, a ProgressStatus and a DetailType, all set by
 * the constructor.
 */
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    public class ProcessInfo
    {
        public double Percent { get; }
        public ProgressStatus Status { get; }
        public DetailType DetailType { get; }
        public ProcessInfo(double percent, ProgressStatus progress, DetailType type)
        {
            Percent = percent;
            Status = progress;
            DetailType = type;
        }
    }
}
