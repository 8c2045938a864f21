/*
 * Immutable outcome of one test item: its Id, a status, an optional error key such as
 * "RemedicalServiceTestError3", and an optional parameter such as a code string or a port number.
 */
namespace Alsaren.vCloud.Common.FIS.Test
{
    public class VCloudServiceTestResult
    {
        public string TestItemId { get; }

        public VCloudTestItemStatus Status { get; }

        public string ErrorMessage { get; }

        public object MessageParam { get; }

        public VCloudServiceTestResult(string testItemId, VCloudTestItemStatus status, 
            string errorMessage = null, object messageParam = null)
        {
            TestItemId = testItemId;
            Status = status;
            ErrorMessage = errorMessage;
            MessageParam = messageParam;
        }
    }
}
