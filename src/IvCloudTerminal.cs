using System;
using System.Collections.Generic;
using Alsaren.vCloud.Common.Terminal.DeviceLogs;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Push.Configuration;

namespace Alsaren.vCloud.Common.Terminal
{
    /// <summary>
    /// A cloud terminal session. Status changes are announced through StatusChanged.
    /// </summary>
    public interface IvCloudTerminal : IDisposable
    {
        string Id { get; }
        string TerminalName { get; }
        string TerminalMode { get; }
        string UniqueId { get; }
        /// <summary>
        ///   连接状态
        /// </summary>
        TerminalStatus Status { get; }

        /// <summary>
        /// 存储类型
        /// </summary>
        StorageType StorageType { get; }

        event EventHandler StatusChanged;

        /// <summary>
        /// T must match the feature registered for featureType.
        /// </summary>
        T GetFeature<T>(TerminalFeatureType featureType)
            where T : IFeature;

        /// <summary>
        /// 登出
        /// </summary>
        /// <param name="loginSource"></param>
        void LogOff(LoginSource loginSource = LoginSource.Terminal);
        /// <summary>
        /// 更新终端直播情况
        /// </summary>
        /// <param name="terminalLiveEnabled"></param>
        /// <param name="cameraLiveEnabled"></param>
        /// <returns></returns>
        bool UpdateTerminalLiveVieoEnabled(bool terminalLiveEnabled, bool cameraLiveEnabled);

        /// <summary>
        /// 获取院区
        /// </summary>
        /// <param name="keyWord"></param>
        /// <returns></returns>
        IEnumerable<string> GetOrganizations(string keyWord);
        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <param name="loginSource"></param>
        void DisConnect(LoginSource loginSource = LoginSource.Terminal);
        /// <summary>
        /// 注册
        /// </summary>
        /// <param name="name"></param>
        /// <param name="password"></param>
        /// <param name="organization"></param>
        /// <param name="terminalMode"></param>
        /// <returns></returns>
        bool Register(string name, string password, string organization,string terminalMode);

        /// <summary>
        /// Unlike Register, this tells an error apart from a failure.
        /// </summary>
        RegisterType BoxRegister(string name, string password, string organization, string terminalMode);

        /// <summary>
        /// 通知服务器相关的分辨率
        /// </summary>
        /// <param name="deviveResolutions"></param>
        void NotifyResolutionsToServer(DeviceResolutions deviveResolutions);

        /// <summary>
        /// 终端组织机构缺失
        /// </summary>
        /// <returns></returns>
        bool IsTerminalOrganizationMissging();

        /// <summary>
        /// 更新终端信息
        /// </summary>
        /// <param name="terminalName"></param>
        /// <param name="organizationName"></param>
        /// <param name="createNewOrganization"></param>
        /// <returns></returns>
        bool UpdatelTerminalOrganizationName(string terminalName, string organizationName, bool createNewOrganization);

        /// <summary>
        /// 获取组织机构
        /// </summary>
        /// <returns></returns>
        string GetOrganizationName();
        /// <summary>
        /// 获取报告图片
        /// </summary>
        /// <param name="patientId"></param>
        /// <returns></returns>
        IEnumerable<byte[]> GetReportImagesByPatientId(string patientId);

        /// <summary>
        /// 上传设备日志
        /// </summary>
        /// <param name="deviceLogs"></param>
        void UploadDeviceLogs(IEnumerable<IDeviceLogInfo> deviceLogs);


        /// <summary>
        /// 从服务器获取最后日志时间
        /// </summary>
        /// <returns></returns>
        DeviceLastLogTimeInfo GetLastLogTimeFromServer();
    }

    /// <summary>
    /// 注册结果类型
    /// </summary>
    public enum RegisterType
    {
        /// <summary>
        /// 成功
        /// </summary>
        Success,
        /// <summary>
        /// 错误
        /// </summary>
        Error,
        /// <summary>
        /// 失败
        /// </summary>
        Failed
    }

    /// <summary>
    ///  终端功能类型
    /// </summary>
    public enum TerminalFeatureType
    {
        /// <summary>
        /// 远程检查功能
        /// </summary>
        Remedical,
        /// <summary>
        /// 作业单
        /// </summary>
        WorkOrder,
        /// <summary>
        /// 直播视频功能
        /// </summary>
        LiveVideo,
        /// <summary>
        /// 售后功能
        /// </summary>
        AfterSales,
        /// <summary>
        /// 升级和补丁功能
        /// </summary>
        Upgrade,
        /// <summary>
        /// 授课功能
        /// </summary>
        Teaching
    }

    /// <summary>
    /// 终端连接状态
    /// </summary>
    public enum TerminalStatus
    {
        /// <summary>
        /// 离线
        /// </summary>
        Offline,
        /// <summary>
        /// 在线
        /// </summary>
        Online,
        /// <summary>
        /// 正在登录
        /// </summary>
        Logoning,
        /// <summary>
        /// 已经登录
        /// </summary>
        Logon,
        /// <summary>
        /// 正在重新登录
        /// </summary>
        ReLogin,
        /// <summary>
        /// 被其他终端替代的通知
        /// </summary>
        ReplacedNotification,
        /// <summary>
        /// 登录失败
        /// </summary>
        LoginFailed,
        /// <summary>
        /// 终端所属组织机构丢失
        /// </summary>
        OrganizationMissing,
        /// <summary>
        /// 帐户错误
        /// </summary>
        WrongAccount,
        /// <summary>
        /// 密码错误
        /// </summary>
        WrongPassword,
        /// <summary>
        /// 重新连接
        /// </summary>
        Reconnecting
       
    }
}
