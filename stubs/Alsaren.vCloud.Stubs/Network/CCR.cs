// Stands in for the maker's transport library: the common result codes.
namespace Alsaren.IUS.Common.Network.Transfer
{
    public static class CCR
    {
        // A new message each time, so a caller that disposes or changes it cannot spoil the next.
        public static ResultMessage OK
        {
            get { return new ResultMessage { ResultCode = 0, Description = "OK" }; }
        }
    }
}
