// Stands in for the maker's protocol library: device logs and the device's last log, power-on and power-off times.
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages.Common
{
    public class GetDeviceLastLogTimeRequest : Message
    {
        public string TerminalName { get; set; }

        public static GetDeviceLastLogTimeRequest Convert(Message message) { return message as GetDeviceLastLogTimeRequest; }
    }

    public class GetDeviceLastLogTimeResult : Message
    {
        public DateTime LastLogTime { get; set; }

        public DateTime LastTurnOnTime { get; set; }

        public DateTime LastTurnOffTime { get; set; }

        public static GetDeviceLastLogTimeResult Convert(Message message) { return message as GetDeviceLastLogTimeResult; }
    }

    public class CreateDeviceLogsRequest : Message
    {
        public List<DeviceLogMessage> DeviceLogs { get; set; }

        public string TerminalName { get; set; }

        public LogChannel DeviceLogChannel { get; set; }

        public static CreateDeviceLogsRequest Convert(Message message) { return message as CreateDeviceLogsRequest; }
    }

    public class CreateDeviceLogsResult : Message
    {
        public bool IsSuccess { get; set; }

        public static CreateDeviceLogsResult Convert(Message message) { return message as CreateDeviceLogsResult; }
    }

    public class DeviceLogMessage : Message
    {
        public string DeviceLogId { get; set; }

        // The terminal library's own log type enum; it travels as its number.
        public object DeviceLogType { get; set; }

        public DateTime DeviceLogTime { get; set; }

        public string PatientId { get; set; }

        public string ExamId { get; set; }

        public string LogContent { get; set; }

        public static DeviceLogMessage Convert(Message message) { return message as DeviceLogMessage; }
    }
}
