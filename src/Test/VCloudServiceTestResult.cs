/*
 * Carries one item's outcome through TestStatusChanged: the item id, its status, and optionally an
 * error key with a parameter such as a code like "(203)", a port or a version.
 */
namespace Alsaren.vCloud.Common.Terminal.Test
{
    public class VCloudServiceTestResult
    {
        public string TestItemId { get; }
        public VCloudTestItemStatus Status { get; }
        public string ErrorMessage { get; }
        public object MessageParam { get; }

        public VCloudServiceTestResult(string testItemId, VCloudTestItemStatus status, string errorMessage = null, object messageParam = null)
        {
            TestItemId = testItemId;
            Status = status;
            ErrorMessage = errorMessage;
            MessageParam = messageParam;
        }
    }
}
