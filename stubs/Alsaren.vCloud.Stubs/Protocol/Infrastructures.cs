// Stands in for the maker's protocol library: the shared enums and small types of the vCloud protocol.
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Infrastructures
{
    public enum LoginStatus
    {
        Success,
        AccountNotExist,
        WrongPassword,
        WrongAccount,
        WrongRoleType
    }

    public enum LogoffStatus
    {
        Success
    }

    public enum StorageType
    {
        Default,
        UFile
    }

    public enum LoginSource
    {
        Terminal,
        EMR,
        ExamEnd
    }

    public enum LoginType
    {
        Terminal
    }

    public enum AccountType
    {
        Terminal,
        Doctor,
        Student
    }

    public enum LiveProtocol
    {
        RTC,
        Rtmp
    }

    public enum LiveStates
    {
        Stopped,
        Pushing,
        PushInitianlizeStarted,
        PushUserQuited
    }

    public enum VidType
    {
        Alsaren,
        AlsarenMovie,
        ThirdPart,
        ThirdPartMovie,
        Captured
    }

    public enum GenderType
    {
        Female = 1,
        Male = 2
    }

    public enum DetailType
    {
        Patch,
        Log,
        Script,
        File
    }

    public enum StorageNodeType
    {
        OperateSymbol
    }

    public enum AuthenticateStatus
    {
        Success,
        WrongAccount,
        WrongPassword
    }

    public enum LogChannel
    {
        Terminal
    }

    public class PushStreamStatus
    {
        public string ChannelId { get; set; }

        // 0 is success; any other value is the device's failure code for that channel.
        public int Status { get; set; }
    }

    public class ErrorResult
    {
        public string Description { get; }

        private ErrorResult(string description)
        {
            Description = description;
        }

        public static ErrorResult From(ResultMessage result)
        {
            if (result == null || result.ResultCode == 0)
            {
                return null;
            }

            return new ErrorResult(result.Description);
        }
    }
}
