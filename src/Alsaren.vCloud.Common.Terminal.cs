/*
 * Builds terminal instances with a fluent builder, picks the fastest reachable server address,
 * runs the protocol initializers and tests whether an account can log in. The Use and Add methods
 * only store values and return the same builder. One of Build, NewBuild, Connect or
 * BuildRegisterTerminal then hands those values to the vCloudTerminal constructor, and they differ
 * only in the arguments passed and in whether Login, Connect or neither runs afterwards.
 * GetFasterAddressInfo and Ping are static and share no state with a builder instance. The tester
 * opens its own one-off client leaf, sends one authentication request and maps the reply status to
 * a test result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SQLite.Net.Interop;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Initializers;
using Alsaren.vCloud.Protocol.Messages.Live;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Messages.Upgrade;
using Alsaren.vCloud.Push.Configuration;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Common.Terminal.Upgraders;
using Alsaren.vCloud.ObjectStorage.Authorization;

namespace Alsaren.vCloud.Common.Terminal
{
    /// <summary>
    /// v云终端的创建器
    /// 负责根据设置的信息，创建IvCloudTerminal
    /// </summary>
    public class vCloudTerminalBuilder
    {
        //用于检测网络是否可用
        private const string _pingAddress = "cloud.terminal-ping.example";

        /// <summary>
        /// 默认医院标签
        /// </summary>
        public static string DefaultHospitalOrganizationName
        {
            get
            {
                // GetFasterAddressInfo writes this value into the OrganizationName of the address
                // it picks.
                return "NotSet";
            }
        }

        /// <summary>
        /// Every build method passes this value to the terminal constructor unchanged; the builder
        /// does not validate it.
        /// </summary>
        private string _url;

        /// <summary>
        /// Build, NewBuild and Connect return null when either the name or the password is null or
        /// empty, while BuildRegisterTerminal does not check them.
        /// </summary>
        private string _name;
        private string _password;
        private LoginSource _loginSource;

        /// <summary>
        /// Both intervals stay 0 when the matching Use method is never called, and the builder
        /// passes whatever number it holds without any range check.
        /// </summary>
        private int _connectionCheckCycle;
        private int _heartRateCycle;
        private string _workingFolder;
        private string _logPath;
        /// <summary>
        /// Only Connect passes the organization name, terminal mode and user-defined flag to the
        /// terminal; Build, NewBuild and BuildRegisterTerminal pass String.Empty, String.Empty and
        /// false instead.
        /// </summary>
        private string _organizationName;
        private string _terminalMode;
        private bool _isUserDefined;
        /// <summary>
        /// The property is static, so one SetPath call applies to every builder in the process, and
        /// its private setter leaves SetPath as the only way to change it from outside the class.
        /// </summary>
        public static string AppPath { get; private set; }


        /// <summary>
        /// Both AddFeature overloads append to this list, so adding the same type twice keeps both
        /// entries. The list is never cleared, and each build method passes this same list object
        /// to the terminal it creates.
        /// </summary>
        private readonly List<TerminalFeatureType> _featureTypes = new List<TerminalFeatureType>();

        private ISQLitePlatform _sqlitePlatform;
        private LiveVideoInfo _liveVideoInfo;

        /// <summary>
        /// 设置v云服务器的Url
        /// </summary>
        /// <param name="url">v云服务器的Url</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UseServer(string url)
        {
            _url = url;
            // v云服务器地址切换时，尝试先关闭推送线程
            ShutDownPushAppAfterServerChanged();
            return this;
        }

        /// <summary>
        /// Kills every running process named PushApp, one at a time, each time UseServer is called.
        /// Process.Kill can throw, for example when a process exits before it is killed, and
        /// nothing here catches that, so the exception reaches the caller of UseServer.
        /// </summary>
        private void ShutDownPushAppAfterServerChanged()
        {
            var workingPushApps = Process.GetProcessesByName("PushApp");
            if (workingPushApps.Length > 0)
            {
                foreach (var pApp in workingPushApps)
                {
                    pApp.Kill();
                }
            }
        }

        /// <summary>
        /// 设置登陆的账户
        /// </summary>
        /// <param name="name">账户名</param>
        /// <param name="password">账户密码</param>
        /// <param name="loginSource">登录来源　系统客户端:LoginSource.ClientApp　病人平台:LoginSource.PatientMobile</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UseAccount(string name, string password, LoginSource loginSource = LoginSource.EMR)
        {
            _loginSource = loginSource;
            _name = name;
            _password = password;
            return this;
        }

        /// <summary>
        /// 终端的机构标签
        /// </summary>
        /// <param name="organizationName">机构标签</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UseOrganization(string organizationName)
        {
            _organizationName = organizationName;
            return this;
        }

        /// <summary>
        /// 终端类型标签
        /// </summary>
        /// <param name="terminalMode">终端类型标签</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UseTerminalMode(string terminalMode)
        {
            _terminalMode = terminalMode;
            return this;
        }

        /// <summary>
        /// 使用保持连接功能，每间隔指定的时间检测连接是否有效，若无效则断开连接
        /// </summary>
        /// <param name="connectionCheckCycle">检测连接有效的时间间隔，单位：毫秒</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UseConnectionKeeper(int connectionCheckCycle)
        {
            _connectionCheckCycle = connectionCheckCycle;
            return this;
        }

        /// <summary>
        /// 使用心跳包，每间隔指定的时间发送到服务器
        /// </summary>
        /// <param name="heartRateCycle">发送心跳包的时间间隔，单位：毫秒</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UseHeartRater(int heartRateCycle)
        {
            _heartRateCycle = heartRateCycle;
            return this;
        }

        /// <summary>
        /// 设置工作路径，包含了数据库等的数据的路径
        /// </summary>
        /// <param name="workingFolder">工作目录</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UseWorkingFolder(string workingFolder)
        {
            _workingFolder = workingFolder;
            return this;
        }

        /// <summary>
        /// 在Windows平台设置推送日志的文件夹
        /// </summary>
        /// <param name="pushPath">Windows平台设置推送日志的文件夹</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UsePushAppLogFolder(string pushPath)
        {
            _logPath = pushPath;
            return this;
        }

        /// <summary>
        /// 设置智能推送的相关信息
        /// </summary>
        /// <param name="liveVideoInfo">智能推送的相关信息</param>
        /// <returns></returns>
        public vCloudTerminalBuilder UseLiveVideoInfo(LiveVideoInfo liveVideoInfo)
        {
            _liveVideoInfo = liveVideoInfo;
            return this;
        }

        /// <summary>
        /// 添加一个功能
        /// </summary>
        /// <param name="featureType">要添加的功能类型</param>
        /// <returns>v云终端的创建器</returns>
        public vCloudTerminalBuilder AddFeature(TerminalFeatureType featureType)
        {
            _featureTypes.Add(featureType);
            return this;
        }

        /// <summary>
        /// 添加一系列的功能
        /// </summary>
        /// <param name="featureTypes">要添加的功能类型的序列</param>
        /// <returns>v云终端的创建器</returns>
        public vCloudTerminalBuilder AddFeature(IEnumerable<TerminalFeatureType> featureTypes)
        {
            // AddRange keeps the order of the sequence, and a null sequence throws
            // ArgumentNullException before anything is added.
            _featureTypes.AddRange(featureTypes);
            return this;
        }

        /// <summary>
        /// 设置相关的平台
        /// </summary>
        /// <param name="platform">数据库的平台</param>
        /// <returns>v云终端的创建器</returns>
        public vCloudTerminalBuilder SqlitePlatform(ISQLitePlatform platform)
        {
            _sqlitePlatform = platform;
            return this;
        }

        /// <summary>
        /// The field is static and shared by every builder in the process; Build, NewBuild and
        /// Connect clear it on their first run, and BuildRegisterTerminal leaves it unchanged.
        /// </summary>
        static bool FirstBuild = true;

        /// <summary>
        /// 创建并初始化v云终端实例
        /// </summary>
        /// <returns>v云登录终端实例</returns>
        public IvCloudTerminal Build()
        {
            if (FirstBuild)
            {
                FirstBuild = false;
            }
            // The terminal is constructed before the credential check below, so the constructor
            // runs even on the paths that then return null.
            var vCloudTerminal = new vCloudTerminal(_sqlitePlatform,
                _url, _connectionCheckCycle, _heartRateCycle, _workingFolder, _featureTypes
            , _liveVideoInfo, _name, _password, _loginSource, _logPath, String.Empty, String.Empty, false);

            // An empty string counts the same as null here, and either one makes the method return
            // null without calling Login.
            if (string.IsNullOrEmpty(_name) || string.IsNullOrEmpty(_password))
            {
                return null;
            }

            // An exception from Login is only logged, so a failed login still returns the terminal
            // object rather than null or an exception.
            try
            {
                vCloudTerminal.Login();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Termnial Login ex:{0}", ex));
            }


            return vCloudTerminal;
        }

        /// <summary>
        /// 创建并初始化v云终端实例new
        /// </summary>
        /// <returns>v云登录终端实例</returns>
        public IvCloudTerminal NewBuild()
        {
            if (FirstBuild)
            {
                FirstBuild = false;
            }
            // This matches Build except that it calls the terminal's Connect instead of Login
            // after construction.
            var vCloudTerminal = new vCloudTerminal(_sqlitePlatform,
                _url, _connectionCheckCycle, _heartRateCycle, _workingFolder, _featureTypes
            , _liveVideoInfo, _name, _password, _loginSource, _logPath, String.Empty, String.Empty, false);

            if (string.IsNullOrEmpty(_name) || string.IsNullOrEmpty(_password))
            {
                return null;
            }

            try
            {
                vCloudTerminal.Connect();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Termnial Login ex:{0}", ex));
            }

            return vCloudTerminal;
        }

        /// <summary>
        /// Dns刷新缓存
        /// </summary>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern UInt32 DnsFlushResolverCache();

        /// <summary>
        /// 在vCloudTerminal初始化前设置App的运行路径
        /// </summary>
        /// <param name="path">App的运行路径</param>
        public static void SetPath(string path)
        {
            vCloudTerminalBuilder.AppPath = path;
        }

        /// <summary>
        ///通过ping连接地址列表 找出最快的一个地址
        /// </summary>
        /// <param name="connectAddessInfos">要查找连接地址列表</param>
        /// <returns>可用的地址</returns>
        public static ITerminalConnectInfo GetFasterAddressInfo(IEnumerable<ITerminalConnectInfo> connectAddessInfos)
        {
            ITerminalConnectInfo connect = null;

            try
            {
                // This loop sends up to three pings to _pingAddress, each with the 3000 ms timeout
                // in Ping, and stops at the first success. If the network is down it can wait
                // roughly nine seconds before giving up.
                bool netWorkOk = false;

                for (int i = 0; i < 3; i++)
                {
                    var pingReply = Ping(_pingAddress);
                    if (pingReply != null && pingReply.Status == IPStatus.Success)
                    {
                        netWorkOk = true;
                        break;
                    }
                }

                // If none of the three probes succeeded, no candidate address is pinged and the
                // method returns null.
                if (!netWorkOk)
                {
                    return null;
                }

                // The starting value is long.MaxValue, so the first successful reply always
                // becomes the best so far. For example, replies of 40, 25 and 25 ms pick the
                // second address, because the third is not strictly smaller.
                long connectTime = long.MaxValue;

                // A null sequence throws here and ends in the catch below, so the method returns
                // null.
                foreach (var connectAddress in connectAddessInfos)
                {
                    var pingReply = Ping(connectAddress.Host);
                    Logger.WriteLineInfo(string.Format("Terminal Ping:{0} Status：{1} RoundtripTime:{2}", connectAddress.Host,
                        pingReply?.Status, pingReply?.RoundtripTime));

                    // A null reply, which Ping returns on any exception, and a non-Success status
                    // both leave the current choice unchanged.
                    if (pingReply != null && pingReply.Status == IPStatus.Success)
                    {
                        if (pingReply.RoundtripTime < connectTime)
                        {
                            connectTime = pingReply.RoundtripTime;
                            connect = connectAddress;
                        }
                    }
                }

                // 设置为默认医院
                connect.OrganizationName = vCloudTerminalBuilder.DefaultHospitalOrganizationName;
            }
            catch (Exception ex)
            {
                // Any exception in the block is logged here, and the method returns connect as it
                // stands, which is null when no address had been chosen.
                Logger.WriteLineError(string.Format("Termnial connect before to get terminal info  fail ex:{0}", ex));
            }

            return connect;
        }

        /// <summary>
        /// This wraps Ping.Send with a 3000 ms timeout and disposes the Ping object afterwards. Any
        /// exception, such as a host name that cannot be resolved, becomes a null result, which
        /// both callers treat like an unsuccessful reply.
        /// </summary>
        private static PingReply Ping(string host)
        {
            try
            {
                using (var ping = new Ping())
                {
                    return ping.Send(host, 3000);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 创建并初始化v云终端实例
        /// </summary>
        /// <returns>v云登录终端实例</returns>
        public IvCloudTerminal Connect()
        {
            if (FirstBuild)
            {
                FirstBuild = false;
            }

            // As in NewBuild, the terminal's Connect runs rather than Login, and any exception
            // from it is only logged before the terminal is returned.
            var vCloudTerminal = new vCloudTerminal(_sqlitePlatform,
                _url, _connectionCheckCycle, _heartRateCycle, _workingFolder, _featureTypes
            , _liveVideoInfo, _name, _password, _loginSource, _logPath, _organizationName, _terminalMode, _isUserDefined);

            if (string.IsNullOrEmpty(_name) || string.IsNullOrEmpty(_password))
            {
                return null;
            }


            try
            {
                vCloudTerminal.Connect();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Termnial Login ex:{0}", ex));
            }

            return vCloudTerminal;
        }

        /// <summary>
        /// 用户自定义终端的设定
        /// </summary>
        /// <param name="isUserDefined">是否为用户自定义终端</param>
        /// <returns>v云终端的创建器</returns>
        public vCloudTerminalBuilder UseIsUserDefined(bool isUserDefined)
        {
            _isUserDefined = isUserDefined;
            return this;
        }


        /// <summary>
        /// 创建并初始化v云终端实例
        /// </summary>
        /// <returns>v云登录终端实例</returns>
        public IvCloudTerminal BuildRegisterTerminal()
        {
            // There is no credential check and no Login or Connect call. The terminal is returned
            // freshly constructed even when the name or password is empty.
            var vCloudTerminal = new vCloudTerminal(_sqlitePlatform,
                _url, _connectionCheckCycle, _heartRateCycle, _workingFolder, _featureTypes
            , _liveVideoInfo, _name, _password, _loginSource, _logPath, String.Empty, String.Empty, false);

            return vCloudTerminal;
        }

    }

    /// <summary>
    /// v云初始化器
    /// 处理一系列的准备工作
    /// </summary>
    public class vCloudTerminalInitializer
    {
        private static string _serverUrl;

        /// <summary>
        /// 初始化v云的相关服务
        /// </summary>
        /// <param name="test">是否运行在测试平台</param>
        public static void Initialize(bool test = false)
        {
            // The terminal tags initializer and the system initializer run on every call, in this
            // order, and the client tags initializer runs only when test is true.
            TerminalTagsInitializer.Initialize();
            SystemInitializer.Initialize();

            if (test)
            {
                ClientTagsInitializer.Initialize();
            }
        }
    }

    /// <summary>
    /// v云终端连接的测试器
    /// </summary>
    public class vCloudTerminalTester
    {
        /// <summary>
        /// 测试终端能否连接服务器并通过账户验证
        /// </summary>
        /// <param name="host">服务器地址</param>
        /// <param name="port">服务器端口</param>
        /// <param name="account">账户名</param>
        /// <param name="password">账户密码</param>
        /// <returns>测试结果</returns>
        public static TerminalTestResult Test(string host, int port, string account, string password)
        {
            // The leaf is declared outside the try so the finally block can close it on every exit
            // path, including an exception thrown by the constructor call or by Send.
            ClientLeaf leaf = null;
            try
            {
                var url = string.Format("{0}:{1}", host, port);
                leaf = new ClientLeaf(new LeafIdContext(), LeafMode.Default, new TcpCreator(url));
                // When the leaf is not online right after construction, it is closed and set to
                // null, so the finally block does not close it a second time.
                if (!leaf.Online)
                {
                    leaf.Close();
                    leaf = null;
                    return TerminalTestResult.CanNotConnect;
                }

                var request = new AuthenticateAccountRequest
                {
                    Name = account,
                    Password = password,
                    Type = LoginType.Terminal
                };
                // The request waits up to 5000 ms for a reply. A null converted result skips the
                // switch and ends as CanNotConnect.
                var result = AuthenticateAccountResult.Convert(leaf.Send(request, 5000));
                if (result != null)
                {
                    // Only Success and the two wrong-credential statuses are mapped here; any
                    // other status falls through to CanNotConnect.
                    switch (result.Status)
                    {
                        case AuthenticateStatus.Success:
                            return TerminalTestResult.Success;
                        case AuthenticateStatus.WrongAccount:
                        case AuthenticateStatus.WrongPassword:
                            return TerminalTestResult.ErrorAccountOrPassword;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Terminal connection test error:{0}", ex));
            }
            finally
            {
                leaf?.Close();
            }
            // A null reply, an unmapped status and a caught exception all end here, so
            // CanNotConnect also covers cases where the connection itself was made.
            return TerminalTestResult.CanNotConnect;
        }
    }
}
