/*
 * Carries one server push-stream command to the program and lets the program answer it. Reply
 * sends a start or stop result back over the same ClientLeaf, and
 * NotifyServerTerminalAndCameraInfo reports device resolutions. LiveVideo builds instances through
 * the internal constructors from a PushStreamRequest, and both calls wait on the server's answer.
 */
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Utilities;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Common.Terminal.LiveVideos
{
    public class LiveVideoEventArgs : EventArgs
    {
        /// <summary>
        /// This is the connection the command arrived on; every reply and report goes back over it.
        /// </summary>
        private readonly ClientLeaf _leaf;

        private string _terminalName;
        public string TerminalId { get; }

        public string UserId { get; }

        public ChannelData TerminalChannel { get; }

        public ChannelData CammeraChannel { get; }

        public string CombinationUrl { get; set; }

        public LiveVideoCommandType CommandType { get; }

        public string LogPath { get; }

        private readonly LoginSource _userSource;

        private readonly LoginSource _terminalSource;

        internal LiveVideoEventArgs(
            ClientLeaf leaf, 
            string terminalId, 
            string userId, 
            LoginSource userSource,
            LoginSource terminalSource, 
            ChannelData terminalChannel, 
            ChannelData cammeraChannel, 
            LiveVideoCommandType commandType,
            string terminalName, 
            string logPath = "")
        {
            _leaf = leaf;
            TerminalId = terminalId;
            UserId = userId;
            _userSource = userSource;
            _terminalSource = terminalSource;
            TerminalChannel = terminalChannel;
            CammeraChannel = cammeraChannel;
            CommandType = commandType;
            LogPath = logPath;
            _terminalName = terminalName;
        }

        /// <summary>
        /// This shorter form leaves the user source, channels, terminal name and log path at their
        /// default values.
        /// </summary>
        internal LiveVideoEventArgs(
            ClientLeaf leaf,
            string terminalId,
            string userId,
            LoginSource terminalSource, LiveVideoCommandType commandType)
        {
            _leaf = leaf;
            TerminalId = terminalId;
            UserId = userId;
            _terminalSource = terminalSource;
            CommandType = commandType;
        }

        /// <summary>
        /// Always reports RTC as unsupported.
        /// </summary>
        public void NotifyServerTerminalAndCameraInfo(DeviceResolutions resolutions)
        {
            // Sends a single set of resolutions in an UpdateTerminalRelatedInfoRequest2, without
            // RTC resolutions; a non-OK result is logged, not thrown.
            using (var request = new UpdateTerminalRelatedInfoRequest2
            {
                TerminalName = _terminalName,
                IsMergeChannel = true,
                TerminalWidth = resolutions.TerminalWidth,
                TerminalHeight = resolutions.TerminalHeight,
                CameraWidth = resolutions.CameraWidth,
                CameraHeight = resolutions.CameraHeight,
                IsSupportRtc = false,
            })
            {
                var responseMessage =
                    ResultMessage.Convert(_leaf.Send(request));
                if (responseMessage != CCR.OK)
                {
                    Logger.WriteLineError("UpdateTerminalRelatedInfoRequest failed in live video event args," + resolutions);
                }
                else
                {
                    Logger.WriteLineInfo("UpdateTerminalRelatedInfoRequest success," + resolutions);
                }
            }
        }

        /// <summary>
        /// A Start command answers with the given statuses copied into a new list. A Stop command
        /// answers with the terminal ID alone and ignores the statuses, and any other command type
        /// sends nothing. Unlike the resolution report, a null response or a non-zero ResultCode
        /// throws InvalidOperationException, so the caller must handle it.
        /// </summary>
        public void Reply(IEnumerable<PushStreamStatus> pushStreamStatuses)
        {
            Message replyMessage = null;

            if (CommandType == LiveVideoCommandType.Start)
            {
                replyMessage = new StartPushStreamResult
                {
                    TerminalId = TerminalId,
                    UserId = UserId,
                    UserSource = _userSource,
                    TerminalSource = _terminalSource,
                    Statuses = new List<PushStreamStatus>(pushStreamStatuses)
                };
            }

            if(CommandType == LiveVideoCommandType.Stop)
            {
                replyMessage = new StopPushStreamResult
                {
                    TerminalId = TerminalId
                };
            }

            if (replyMessage != null)
            {
                var response = ResultMessage.Convert(_leaf.Send(replyMessage));
                if (response == null || response.ResultCode != 0)
                {
                    throw new InvalidOperationException("Send reply to server error.");
                }
            }
        }
    }
}
