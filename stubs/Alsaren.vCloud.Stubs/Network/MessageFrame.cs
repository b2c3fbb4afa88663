// Stands in for the maker's transport library: one frame on the wire.
namespace Alsaren.IUS.Common.Network.Transfer
{
    public class MessageFrame
    {
        public long Id { get; set; }

        // The id of the frame this one answers; 0 for a notification or a request.
        public long AnswerTo { get; set; }

        public Message Message { get; set; }
    }
}
