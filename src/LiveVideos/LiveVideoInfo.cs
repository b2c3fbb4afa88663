/*
 * Holds the two factories that LiveVideo hands to its LiveClient for building a pusher. The RTC
 * factory takes an unsigned number, two strings, a resolution, a data source type and a state
 * callback, while the RTMP factory takes only the state callback.
 */
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Rtc;
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.ObjectStorage.Authorization;
using Alsaren.vCloud.Common.Utilities;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public class LiveVideoInfo
    {
        public Func<uint, string, string, ResolutionMode, PushDataSourceType, Action<LiveStates>, IPusher> RtcPusherCreator { get; }
        public Func<Action<LiveStates>, IPusher> RtmpPusherCreator { get; }

        public LiveVideoInfo(
            Func<uint, string, string, ResolutionMode, PushDataSourceType, Action<LiveStates>, IPusher> rtcPusherCreator, 
            Func<Action<LiveStates>, IPusher> rtmpPusherCreator)
        {
            RtcPusherCreator = rtcPusherCreator;
            RtmpPusherCreator = rtmpPusherCreator;
        }
    }
}
