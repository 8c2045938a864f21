/*
 * Four states for a tracked operation: still running, finished, canceled or failed.
 */
namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    public enum ProgressStatus
    {
        Progressing,
        Finished,
        Canceled,
        Failed
    }
}
