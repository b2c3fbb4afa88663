/*
 * Immutable event data naming a live room, a UserSign string and the LiveVideoCommandType that
 * applies to them, set once in the constructor.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public class RtcLiveEventArgs : EventArgs
    {
        public string RoomId { get; }
        public string UserSign { get; }
        public LiveVideoCommandType CommandType { get; }

        public RtcLiveEventArgs(string roomId, string userSign, LiveVideoCommandType commandType)
        {
            RoomId = roomId;
            UserSign = userSign;
            CommandType = commandType;
        }
    }
}
