// Stands in for the maker's transport library: a result with a code (0 is OK) and a description.
namespace Alsaren.IUS.Common.Network.Transfer
{
    public class ResultMessage : Message
    {
        public int ResultCode { get; set; }

        public string Description { get; set; }

        public static ResultMessage Convert(Message message)
        {
            return message as ResultMessage;
        }

        public static bool operator ==(ResultMessage left, ResultMessage right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            return left.ResultCode == right.ResultCode;
        }

        public static bool operator !=(ResultMessage left, ResultMessage right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is ResultMessage other && other.ResultCode == ResultCode;
        }

        public override int GetHashCode()
        {
            return ResultCode.GetHashCode();
        }
    }
}
