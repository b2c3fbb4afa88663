// Stands in for the vCloud server's live service: lives started and stopped by command, room signs, room checks, live states, live heartbeats, RTC chats and push-stream commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Protocol.Messages.Rtc;
using Alsaren.vCloud.Protocol.Messages.Terminal;

namespace vCloudServer
{
    /// <summary>
    /// One open live of a terminal.
    /// </summary>
    public class LiveRoom
    {
        public string TerminalId { get; set; }

        public int RoomId { get; set; }

        public LiveProtocol Protocol { get; set; }

        public string PushUrl { get; set; }

        public string UserSign { get; set; }

        public int Heartbeats { get; set; }

        /// <summary>
        /// The accounts whose joining the room was reported through RtcChatRequest.
        /// </summary>
        public List<string> Subscribers { get; set; } = new List<string>();

        public LiveRoom Copy()
        {
            var copy = (LiveRoom)MemberwiseClone();
            copy.Subscribers = new List<string>(Subscribers);
            return copy;
        }
    }

    public partial class StandInServer
    {
        // Open lives by terminal id.
        private readonly Dictionary<string, LiveRoom> _lives = new Dictionary<string, LiveRoom>();
        private readonly Dictionary<string, LiveStates> _liveStates = new Dictionary<string, LiveStates>();
        private readonly Dictionary<string, StartPushStreamResult> _pushStreamReplies = new Dictionary<string, StartPushStreamResult>();
        private int _lastRoomId = 1000;

        /// <summary>
        /// The live protocol GetLiveProtocolRequest answers and a live starts with by default.
        /// </summary>
        public LiveProtocol LiveProtocol
        {
            get { lock (Sync) { return ParseProtocol(Data.Settings.LiveProtocol); } }
            set { lock (Sync) { Data.Settings.LiveProtocol = value.ToString(); } }
        }

        /// <summary>
        /// Opens a live room for the terminal and sends it StartLiveNotification; the live
        /// service is this server itself.
        /// </summary>
        public LiveRoom StartLive(string terminalName, LiveProtocol? protocol = null)
        {
            lock (Sync)
            {
                var account = ConnectedTerminal(terminalName);
                var room = new LiveRoom { TerminalId = account.Id, RoomId = ++_lastRoomId, Protocol = protocol ?? LiveProtocol };
                room.PushUrl = room.Protocol == LiveProtocol.Rtmp ? $"rtmp://{Host}:{Port}/live/{account.Id}" : string.Empty;
                room.UserSign = Sign(room.RoomId.ToString(), account.Id);
                _lives[account.Id] = room;
                account.Connection.Notify(new StartLiveNotification
                {
                    TerminalPushUrl = room.PushUrl,
                    LiveProtocol = room.Protocol,
                    LiveServiceUrl = $"{Host}:{Port}",
                    AppId = Data.Settings.LiveAppId,
                    IntegerRoomId = room.RoomId,
                    TerminalId = account.Id,
                    UserSign = room.UserSign
                });
                return room.Copy();
            }
        }

        /// <summary>
        /// Closes the terminal's live and, when it is connected, sends it CloseLiveNotification.
        /// </summary>
        public void StopLive(string terminalName)
        {
            lock (Sync)
            {
                var account = FindTerminal(terminalName) ?? throw new InvalidOperationException($"Terminal {terminalName} does not exist.");
                if (!_lives.Remove(account.Id))
                {
                    throw new InvalidOperationException($"Terminal {terminalName} has no live.");
                }

                if (account.Connection != null)
                {
                    account.Connection.Notify(new CloseLiveNotification());
                }
            }
        }

        /// <summary>
        /// The terminal's open live, or null.
        /// </summary>
        public LiveRoom FindLive(string terminalName)
        {
            lock (Sync)
            {
                var account = FindTerminal(terminalName);
                return account != null && _lives.TryGetValue(account.Id, out var room) ? room.Copy() : null;
            }
        }

        /// <summary>
        /// The live state the terminal last reported, or null.
        /// </summary>
        public LiveStates? GetLiveState(string terminalName)
        {
            lock (Sync)
            {
                var account = FindTerminal(terminalName);
                return account != null && _liveStates.TryGetValue(account.Id, out var state) ? state : (LiveStates?)null;
            }
        }

        /// <summary>
        /// Sends the terminal StartPushStreamRequest or StopPushStreamRequest for a user, with
        /// its screen and camera channels on this server.
        /// </summary>
        public void PushStream(string terminalName, bool start, string userId, LoginSource userSource = LoginSource.EMR, LoginSource terminalSource = LoginSource.Terminal)
        {
            lock (Sync)
            {
                var account = ConnectedTerminal(terminalName);
                PushStreamRequest request = start ? new StartPushStreamRequest() : new StopPushStreamRequest();
                request.TerminalId = account.Id;
                request.UserId = userId;
                request.UserSource = userSource;
                request.TerminalSource = terminalSource;
                request.TerminalChannelId = account.Id + "-terminal";
                request.TerminalChannelUrl = $"rtmp://{Host}:{Port}/live/{request.TerminalChannelId}";
                request.CameraChannelId = account.Id + "-camera";
                request.CameraChannelUrl = $"rtmp://{Host}:{Port}/live/{request.CameraChannelId}";
                account.Connection.Notify(request);
            }
        }

        /// <summary>
        /// The StartPushStreamResult the terminal last sent, or null.
        /// </summary>
        public StartPushStreamResult GetPushStreamReply(string terminalName)
        {
            lock (Sync)
            {
                var account = FindTerminal(terminalName);
                return account != null && _pushStreamReplies.TryGetValue(account.Id, out var reply) ? reply : null;
            }
        }

        partial void RegisterLive()
        {
            On<GetLiveProtocolRequest>((connection, req) => new GetLiveProtocolResult { LiveProtocol = LiveProtocol });

            On<GetLiveRoomSignRequest>((connection, req) => new GetLiveRoomSignResult
            {
                UserSign = Sign(req.RoomId, (connection.State as TerminalAccount)?.Id),
                AppId = Data.Settings.LiveAppId,
                IntegerRoomId = ++_lastRoomId
            });

            On<CheckTerminalRoomRequest>((connection, req) => new CheckTerminalRoomResult { IsExist = req.TerminalId != null && _lives.ContainsKey(req.TerminalId) });

            On<UpdateTerminalLiveStateRequest>((connection, req) =>
            {
                if (FindTerminalById(req.TerminalId) == null)
                {
                    return Error("Unknown terminal.");
                }

                _liveStates[req.TerminalId] = req.State;
                return CCR.OK;
            });

            // The push connection sends the terminal id as the room id.
            On<LiveHeartRateRequest>((connection, req) =>
            {
                var room = FindRoom(req.RoomId);
                if (room == null)
                {
                    return Error("No live room.");
                }

                room.Heartbeats++;
                return CCR.OK;
            });

            On<RtcChatRequest>((connection, req) =>
            {
                var room = FindRoom(req.RoomId);
                if (room == null || room.Protocol != LiveProtocol.RTC)
                {
                    return Error("No RTC live room.");
                }

                room.Subscribers.Add(req.SubscriberId);
                return CCR.OK;
            });

            On<StartPushStreamResult>((connection, req) =>
            {
                if (FindTerminalById(req.TerminalId) == null)
                {
                    return Error("Unknown terminal.");
                }

                _pushStreamReplies[req.TerminalId] = req;
                return CCR.OK;
            });

            Command("live-start <terminal> [RTC|RTMP]", args => StartLive(args[0], args.Length > 1 ? ParseProtocol(args[1]) : (LiveProtocol?)null));
            Command("live-stop <terminal>", args => StopLive(args[0]));
            Command("live-protocol [RTC|RTMP]", args =>
            {
                if (args.Length > 0)
                {
                    LiveProtocol = ParseProtocol(args[0]);
                }

                Console.WriteLine("Live protocol: " + LiveProtocol);
            });
            Command("live-show <terminal>", args =>
            {
                var room = FindLive(args[0]);
                var reply = GetPushStreamReply(args[0]);
                Console.WriteLine(room == null
                    ? "No live."
                    : $"Live room {room.RoomId} {room.Protocol}, push url '{room.PushUrl}', heartbeats {room.Heartbeats}, joined: {string.Join(",", room.Subscribers)}");
                Console.WriteLine($"Live state: {GetLiveState(args[0])?.ToString() ?? "none"}");
                if (reply != null)
                {
                    Console.WriteLine($"Push stream reply for user {reply.UserId}: " + string.Join(", ", (reply.Statuses ?? new List<PushStreamStatus>()).Select(s => $"{s.ChannelId}={s.Status}")));
                }
            });
            Command("push-start <terminal> <user> [userSource] [terminalSource]", args => PushStreamCommand(true, args));
            Command("push-stop <terminal> <user> [userSource] [terminalSource]", args => PushStreamCommand(false, args));
        }

        private void PushStreamCommand(bool start, string[] args)
        {
            PushStream(args[0], start, args[1],
                args.Length > 2 ? Enum.Parse<LoginSource>(args[2], true) : LoginSource.EMR,
                args.Length > 3 ? Enum.Parse<LoginSource>(args[3], true) : LoginSource.Terminal);
        }

        private TerminalAccount ConnectedTerminal(string terminalName)
        {
            var account = FindTerminal(terminalName) ?? throw new InvalidOperationException($"Terminal {terminalName} does not exist.");
            if (account.Connection == null || !account.Connection.Connected)
            {
                throw new InvalidOperationException($"Terminal {terminalName} is not connected.");
            }

            return account;
        }

        private LiveRoom FindRoom(string roomId)
        {
            return _lives.Values.FirstOrDefault(r => r.TerminalId == roomId || r.RoomId.ToString() == roomId);
        }

        /// <summary>
        /// A user's sign for a room: an HMAC of app id, room and user with the server's secret.
        /// </summary>
        private string Sign(string roomId, string userId)
        {
            var text = $"{Data.Settings.LiveAppId}:{roomId}:{userId}";
            return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Data.Settings.StorageSecret), Encoding.UTF8.GetBytes(text)));
        }

        private static LiveProtocol ParseProtocol(string protocol)
        {
            return Enum.Parse<LiveProtocol>(protocol, true);
        }
    }
}
