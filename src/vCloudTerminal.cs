/*
 * Manages one terminal's session with a cloud server over a ClientLeaf connection. The constructor
 * opens the connection, and Connect logs in, registering the account first when it does not exist
 * and an organization name is known. A successful login restarts a heartbeat and rebuilds the
 * enabled feature objects for the new account. A ConnectionChecker watches the link; when it
 * reports the link lost, the terminal releases everything, opens a fresh leaf and logs in again,
 * using a shorter check cycle for the first three drops. LogOff, DisConnect and Dispose all end in
 * Release, which stops the checker and heartbeat, disposes features and closes the leaf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Storage;
using Alsaren.vCloud.Common.Terminal.AfterSaleses;
using Alsaren.vCloud.Common.Terminal.DeviceLogs;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Common.Terminal.Remedicals;
using Alsaren.vCloud.Common.Terminal.Teaching;
using Alsaren.vCloud.Common.Terminal.Upgraders;
using Alsaren.vCloud.Comon.Terminal.WorkOrders;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client;
using Alsaren.vCloud.Protocol.Messages.Client.AssignTerminal;
using Alsaren.vCloud.Protocol.Messages.Client.Live;
using Alsaren.vCloud.Protocol.Messages.Client.Share;
using Alsaren.vCloud.Protocol.Messages.Common;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Protocol.Messages.Terminal;
using Alsaren.vCloud.Protocol.Messages.Terminal.Login;
using Alsaren.vCloud.Push.Configuration;
using Alsaren.vCloud.ObjectStorage.Authorization;
using Enumerable = System.Linq.Enumerable;
using Message = Alsaren.IUS.Common.Network.Transfer.Message;
using Logger = Alsaren.IUS.Common.Log.Logger;

namespace Alsaren.vCloud.Common.Terminal
{
    /// <summary>
    /// Holds the connection, login and feature state of one terminal; only WorkingFolder is static
    /// and so shared by all instances. Methods that call _leaf.Send directly rely on the leaf that
    /// the constructor creates through CreateLeaf.
    /// </summary>
    internal class vCloudTerminal : IvCloudTerminal, IDisposable
    {
        /// <summary>
        /// Static, so each constructed terminal overwrites the value seen by every other instance.
        /// </summary>
        internal static string WorkingFolder { get; private set; }

        /// <summary>
        /// Generated once per instance and sent with every NewLogin, so logins after a reconnect
        /// carry the same client id.
        /// </summary>
        private string _clientId;

        /// <summary>
        /// Keys are fixed at construction from the enabled feature types. Values stay null until a
        /// successful login fills them, and go back to null whenever features are released, so the
        /// key set alone records which features are enabled.
        /// </summary>
        private readonly Dictionary<TerminalFeatureType, object> _features = new Dictionary<TerminalFeatureType, object>();
        private string _id;
        /// <summary>
        /// Heartbeat period handed to each new HeartRateKeeper; a zero argument falls back to 3.
        /// </summary>
        private readonly int _heartRateCycle;
        private string _sessionId;

        private ClientLeaf _leaf;

        private ConnectionChecker _connectionChecker;
        private HeartRateKeeper _heartRateKeeper;

        private TerminalStatus _status;
        private bool _disposed;
        private readonly string _url;
        /// <summary>
        /// Check period handed to each new ConnectionChecker in CreateLeaf. Zero in the constructor
        /// falls back to 10, and the offline handler lowers it to 5 for the first three drops after
        /// a login.
        /// </summary>
        private int _connectionCheckCycle;
        private string _terminalName;
        private string _password;
        private readonly LoginSource _loginSource;
        private readonly string _pushLogPath;
        private string _organizationName;
        private string _terminalMode;
        private readonly bool _isUserDefined;
        private SQLite.Net.Interop.ISQLitePlatform _sqlitePlatform;
        private DeviceResolutions _deviceInfo;

        private LiveVideoInfo _liveVideoInfo;
        /// <summary>
        /// Set after the first lost-connection error is logged, so repeated drops do not log again;
        /// a successful login clears it.
        /// </summary>
        private bool _firstToOffLogger;
        /// <summary>
        /// Counts drops handled with the short check cycle and is reset to 0 by a successful login.
        /// </summary>
        private int _checkerOfflineNum;


        public event EventHandler StatusChanged;

        public string Id
        {
            get { return _id; }
        }

        public string TerminalName
        {
            get { return _terminalName; }
        }

        public string TerminalMode
        {
            get { return _terminalMode; }
        }

        /// <summary>
        /// UniqueId and StorageType are set from the NewLogin reply; the older Login path leaves
        /// both unchanged.
        /// </summary>
        public string UniqueId { get; private set; }

        public StorageType StorageType { get; protected set; }

        public TerminalStatus Status
        {
            get { return _status; }
            // StatusChanged is raised only on a real change. For example, the offline handler sets
            // Offline and CreateLeaf may set Offline again right after, but subscribers are
            // notified once.
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    OnStatusChanged();
                }
            }
        }

        /// <summary>
        /// Fields and feature keys are set before CreateLeaf runs, because CreateLeaf starts the
        /// checker with _connectionCheckCycle and registers a callback that reads the account
        /// fields. A duplicate value in availableFeatures makes Dictionary.Add throw
        /// ArgumentException, so the constructor fails. The push configuration is initialized with
        /// pushLogPath before any connection is opened.
        /// </summary>
        public vCloudTerminal(SQLite.Net.Interop.ISQLitePlatform sqlitePlatform, string url, int connectionCheckCycle, int heartRateCycle, string workingFolder, IEnumerable<TerminalFeatureType> availableFeatures, LiveVideoInfo liveVideoInfo, string terminalName, string password, LoginSource loginSource, string pushLogPath = "", string organizationName = "", string terminalMode = "", bool isUserDefined = false)
        {
            _clientId = IdHelper.Generate<string>();
            _sqlitePlatform = sqlitePlatform;
            _isUserDefined = isUserDefined;
            _loginSource = loginSource;
            _liveVideoInfo = liveVideoInfo;
            _terminalName = terminalName;
            _password = password;
            _organizationName = organizationName;
            _terminalMode = terminalMode;

            foreach (var f in availableFeatures)
            {
                _features.Add(f, null);
            }

            _url = url;

            _connectionCheckCycle = connectionCheckCycle;
            if (_connectionCheckCycle == 0)
            {
                _connectionCheckCycle = 10;
            }

            _heartRateCycle = heartRateCycle;
            if (_heartRateCycle == 0)
            {
                _heartRateCycle = 3;
            }

            // Precedence for the shared working folder: a non-empty workingFolder argument wins,
            // then a non-blank builder AppPath, then the application base directory. The chosen
            // folder is created if it is missing.
            if (string.IsNullOrWhiteSpace(vCloudTerminalBuilder.AppPath))
            {
                WorkingFolder = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                WorkingFolder = vCloudTerminalBuilder.AppPath;
            }


            if (!string.IsNullOrEmpty(workingFolder))
            {
                WorkingFolder = workingFolder;
            }

            if (!Directory.Exists(WorkingFolder))
            {
                Directory.CreateDirectory(WorkingFolder);
            }

            // Assigned to the field directly, so no StatusChanged is raised during construction;
            // CreateLeaf then sets Online through the property if the leaf is up.
            _status = TerminalStatus.Offline;
            _pushLogPath = pushLogPath;
            CombineSmartPushConfiguration.Instance.Initianlize(_pushLogPath);

            CreateLeaf();
        }

        /// <summary>
        /// Runs the same once-only release as Dispose. Dispose suppresses the finalizer, so it runs
        /// only for instances that were never disposed.
        /// </summary>
        ~vCloudTerminal()
        {
            DoDispose();
        }

        /// <summary>
        /// Returns default(T) when the feature type was not enabled, when no login has built the
        /// feature or it was released, or when the stored object is not a T. Callers must therefore
        /// handle null for reference types.
        /// </summary>
        public T GetFeature<T>(TerminalFeatureType featureType) where T : IFeature
        {
            if (_features.ContainsKey(featureType))
            {
                var feature = _features[featureType];
                if (feature is T f)
                {
                    return f;
                }
            }

            return default(T);
        }

        /// <summary>
        /// Replaces the current leaf with a new one built from _url and sets Status to Online or
        /// Offline depending on whether it connected. The account-data callback is registered only
        /// on an online leaf. A new ConnectionChecker with the current _connectionCheckCycle is
        /// created and started either way. The previous checker is not stopped here; the reconnect
        /// path stops it first through Release.
        /// </summary>
        private void CreateLeaf()
        {
            if (_leaf != null)
            {
                // Unsubscribing before closing keeps messages from the old leaf from reaching
                // OnMessageArrived after it has been replaced.
                _leaf.MessageArrived -= OnMessageArrived;
                _leaf.Close();
            }

            _leaf = new ClientLeaf(new LeafIdContext(), LeafMode.Primary, new TcpCreator(_url), "Terminal connection:");
            _leaf.MessageArrived += OnMessageArrived;

            if (!_leaf.Online)
            {
                _leaf.Close();
                Status = TerminalStatus.Offline;
            }
            else
            {
                _leaf.RegisterSetAccountDataMessageFunc(SetAccountDataToMessage);
                Status = TerminalStatus.Online;
            }

            _connectionChecker = new ConnectionChecker(_leaf, _connectionCheckCycle);
            _connectionChecker.Offlined += ConnectionCheckerOnOfflined;

            _connectionChecker.Start();
        }

        /// <summary>
        /// Returns true only for an OK reply; an exception from Send is not caught here and reaches
        /// the caller.
        /// </summary>
        public bool UpdateTerminalLiveVieoEnabled(bool terminalLiveEnabled, bool cameraLiveEnabled)
        {
            using (var req = MessagePool.GetMessage<ChangeTerminalLiveEnabledRequest>())
            {
                req.TerminalLiveEnabled = terminalLiveEnabled;
                req.TerminalName = _terminalName;
                req.CameraLiveEnabled = cameraLiveEnabled;

                if (ResultMessage.Convert(_leaf.Send(req)) == CCR.OK)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Logs in with NewLogin. When the account is missing and the terminal is not user-defined,
        /// it registers the account with the stored organization name and model, then logs in
        /// again. With no organization name, the status becomes OrganizationMissing and no
        /// registration is attempted. Any exception, including NewLogin's on a missing reply, is
        /// logged and sets LoginFailed, overriding whatever status had been reached.
        /// </summary>
        public void Connect()
        {
            try
            {
                var r = NewLogin();
                if (!_isUserDefined && r.Status == LoginStatus.AccountNotExist)
                {
                    if (string.IsNullOrEmpty(_organizationName))
                    {
                        Status = TerminalStatus.OrganizationMissing;
                        return;
                    }

                    using (var req = MessagePool.GetMessage<AddTerminalAccountRequest>())
                    {
                        req.TerminalName = _terminalName;
                        req.TerminalModel = _terminalMode;
                        req.TerminalPassword = _password;
                        req.OrganizationName = _organizationName;
                        req.IsLive = true;

                        if (ResultMessage.Convert(_leaf.Send(req)) == CCR.OK)
                        {
                            // The result of this second login is not inspected, because
                            // HandleLoginResult inside NewLogin has already set the status from
                            // it.
                            NewLogin();
                        }
                        else
                        {
                            Status = TerminalStatus.LoginFailed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Terminal {_terminalName} login url:{_url} failed {ex}");
                Status = TerminalStatus.LoginFailed;
            }
        }

        /// <summary>
        /// Uses the given terminal and organization names rather than the stored ones, and returns
        /// true only for an OK reply.
        /// </summary>
        public bool UpdatelTerminalOrganizationName(string terminalName, string organizationName, bool createNewOrganization)
        {
            using (var req = MessagePool.GetMessage<UpdateTerminalOrganizationNameRequest>())
            {
                req.TerminalName = terminalName;
                req.OrganizationName = organizationName;
                req.IsCreateNewOrganization = createNewOrganization;
                if (ResultMessage.Convert(_leaf?.Send(req)) == CCR.OK)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the names of the matching organizations as a lazily evaluated projection, or an
        /// empty list when the reply carries no organization list.
        /// </summary>
        public IEnumerable<string> GetOrganizations(string keyWord)
        {
            using (var req = MessagePool.GetMessage<FindOrganizationByKeyWordRequest>())
            {
                req.KeyWord = keyWord;
                var ret = FindOrganizationInfosResult.Convert(_leaf.Send(req));
                if (ret?.OrganizationInfos != null)
                {
                    return ret.OrganizationInfos.Select(i => i.Name);
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// Older login path: it sends a forced TerminalLoginRequest and applies the result through
        /// HandleLoginResult, but leaves UniqueId and StorageType unchanged. A missing reply throws
        /// InvalidOperationException to the caller.
        /// </summary>
        public void Login()
        {
            using (var req = MessagePool.GetMessage<TerminalLoginRequest>())
            {
                req.Name = _terminalName;
                req.Password = _password;
                req.Source = _loginSource;
                req.Type = LoginType.Terminal;
                req.Force = true;

                var ret = LoginResult.Convert(_leaf.Send(req));
                if (ret != null)
                {
                    HandleLoginResult(ret.Status, ret.AccountId, ret.AccountSessionId);
                }
                else
                {
                    throw new InvalidOperationException("Login failed.");
                }
            }
        }

        /// <summary>
        /// The stop-push-stream message is sent first; if that throws, neither the logoff request
        /// nor Release runs, and the exception is only logged. Status becomes Offline only on a
        /// Success reply. Release runs whenever the logoff request completes without an exception,
        /// whatever its status.
        /// </summary>
        public void LogOff(LoginSource loginSource = LoginSource.ExamEnd)
        {
            try
            {
                SendStopPushStreamResult();
                using (var req = MessagePool.GetMessage<TerminalLogoffRequest>())
                {
                    req.Name = _terminalName;
                    req.Password = _password;
                    req.Source = loginSource;
                    if (LogoffResult.Convert(_leaf.Send(req)).Status == LogoffStatus.Success)
                    {
                        Status = TerminalStatus.Offline;
                    }
                }

                Release();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Terminal {_terminalName} Log off url:{_url} failed {ex}");
            }
        }

        /// <summary>
        /// UniqueId and StorageType are set before HandleLoginResult, so they are already current
        /// when its status changes notify subscribers. The reported version is that of the assembly
        /// containing this class. A missing reply throws, which Connect turns into LoginFailed.
        /// </summary>
        private NewTerminalLoginResult4 NewLogin()
        {
            using (var req = MessagePool.GetMessage<NewTerminalLoginRequest4>())
            {
                req.Name = _terminalName;
                req.Password = _password;
                req.SupportLive = true;
                req.ClientId = _clientId;
                req.IsUserDefinedAccount = _isUserDefined;
                req.Source = _loginSource;
                req.TerminalVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                var ret = NewTerminalLoginResult4.Convert(_leaf.Send(req));
                if (ret != null)
                {
                    UniqueId = ret.TerminalUniqueId;
                    StorageType = ret.StorageType;
                    HandleLoginResult(ret.Status, ret.AccountId, ret.AccountSessionId);
                }
                else
                {
                    throw new InvalidOperationException("Login failed.");
                }

                return ret;
            }
        }

        /// <summary>
        /// On success, the status passes through Logoning; the heartbeat is restarted with the new
        /// session id, and every enabled feature is rebuilt for the new account id and leaf before
        /// the status becomes Logon. WrongPassword maps to WrongPassword. AccountNotExist maps to
        /// WrongAccount only for user-defined accounts; for other accounts Connect handles it by
        /// registering. Any other status is only logged and leaves Status unchanged.
        /// </summary>
        private void HandleLoginResult(LoginStatus loginStatus, string accountId, string accountSessionId)
        {
            if (loginStatus == LoginStatus.Success)
            {
                Status = TerminalStatus.Logoning;
                // The previous keeper is stopped before being replaced, so the old session's
                // keeper does not keep running alongside the new one.
                _heartRateKeeper?.Stop();
                _heartRateKeeper = new HeartRateKeeper(accountSessionId, _leaf, _heartRateCycle);
                _heartRateKeeper.Start();

                _sessionId = accountSessionId;
                _id = accountId;

                // Features from an earlier login hold the old id and leaf, so they are disposed
                // before new ones are built; UploadHelper.GetAuthorization is cleared at the same
                // point.
                ReleaseFeatures();
                UploadHelper.GetAuthorization = null;

                //Remedical
                if (_features.ContainsKey(TerminalFeatureType.Remedical))
                {
                    var remedical = new Remedical(_id, _leaf,_sqlitePlatform);
                    _features[TerminalFeatureType.Remedical] = remedical;
                }

                //WorkOrder
                if (_features.ContainsKey(TerminalFeatureType.WorkOrder))
                {
                    var workOrder = new WorkOrder(_id, _leaf);
                    _features[TerminalFeatureType.WorkOrder] = workOrder;
                }

                //AfterSales
                if (_features.ContainsKey(TerminalFeatureType.AfterSales))
                {
                    var afterSales = CrossPlatformHelper.Instance.CrossPlatformTerminal.CreateAfterSalesFeature(_id, _leaf);
                    _features[TerminalFeatureType.AfterSales] = afterSales;
                }

                //LiveVideo
                if (_features.ContainsKey(TerminalFeatureType.LiveVideo))
                {
                    var liveVideo = new LiveVideo(_id, _terminalName, _leaf, _liveVideoInfo);
                    _features[TerminalFeatureType.LiveVideo] = liveVideo;
                }

                //Upgrade
                if (_features.ContainsKey(TerminalFeatureType.Upgrade))
                {
                    var upgrade = new Upgraders.Upgraders(_leaf);
                    _features[TerminalFeatureType.Upgrade] = upgrade;
                }

                //Teaching
                if (_features.ContainsKey(TerminalFeatureType.Teaching))
                {
                    var teaching = new Teaching.Teaching(_id, _leaf);
                    _features[TerminalFeatureType.Teaching] = teaching;
                }

                Logger.WriteLineWarn(TerminalName + " Login url:" + _url + " successed");

                _checkerOfflineNum = 0;
                // A successful login resets the reconnect bookkeeping: the drop counter goes back
                // to 0, the running checker's cycle goes to 10, and the next lost connection will
                // be logged again.
                _connectionChecker.ConnectionCheckCycle = 10;
                _firstToOffLogger = false;
                Status = TerminalStatus.Logon;
            }
            else if (loginStatus == LoginStatus.WrongPassword)
            {
                Status = TerminalStatus.WrongPassword;
            }
            else if (_isUserDefined && loginStatus == LoginStatus.AccountNotExist)
            {
                Status = TerminalStatus.WrongAccount;
            }
            else
            {
                Logger.WriteLineWarn($"Login to server error:{loginStatus}");
            }
        }

        /// <summary>
        /// A ConnectionReplacedNotification sets the ReplacedNotification status, which makes the
        /// offline handler skip both release and reconnection.
        /// </summary>
        private void OnMessageArrived(object sender, Message e)
        {
            if (ConnectionReplacedNotification.Convert(e) != null)
            {
                Status = TerminalStatus.ReplacedNotification;
            }
        }

        /// <summary>
        /// Sends only when an account id is set, that is, after a login and before Release clears
        /// it. A missing reply or a nonzero result code throws, which aborts the caller's logoff
        /// sequence.
        /// </summary>
        private void SendStopPushStreamResult()
        {
            if (!string.IsNullOrWhiteSpace(_id))
            {
                using (var reply = MessagePool.GetMessage<StopPushStreamResult>())
                {
                    reply.TerminalId = _id;
                    ResultMessage replyResult = ResultMessage.Convert(_leaf.Send(reply));
                    if (replyResult == null || replyResult.ResultCode != 0)
                        throw new InvalidOperationException("Send reply to server error.");
                }
            }
        }

        /// <summary>
        /// Runs when the checker reports the link lost. Unless the connection was replaced, it
        /// marks the terminal Offline and releases everything. If the terminal is not disposed and
        /// both name and password are set, it opens a new leaf; when that leaf is online, it sets
        /// Reconnecting and calls Connect. If the new leaf is offline, the status stays Offline
        /// with the fresh checker started by CreateLeaf.
        /// </summary>
        private void ConnectionCheckerOnOfflined(object sender, EventArgs e)
        {
            if (Status == TerminalStatus.ReplacedNotification)
                return;

            if (!_firstToOffLogger)
            {
                Logger.WriteLineError($"Terminal {_terminalName} logoff due to lost connection");
                _firstToOffLogger = true;
            }

            Status = TerminalStatus.Offline;
            Release();

            // Checked after Release, so a disposed terminal stays closed instead of opening a new
            // leaf.
            if (_disposed) return;
            if (!string.IsNullOrEmpty(_terminalName) &&
                !string.IsNullOrEmpty(_password))
            {
                // Example: with the counter at 0, 1 and 2, the cycle is set to 5 and the counter
                // rises to 3; on the fourth drop the cycle is set to 10. CreateLeaf reads this
                // value when it builds the next checker.
                if (_checkerOfflineNum < 3)
                {
                    _connectionCheckCycle = 5;
                    _checkerOfflineNum++;
                }
                else
                {
                    _connectionCheckCycle = 10;
                }

                CreateLeaf();
                if (Status == TerminalStatus.Online)
                {
                    Status = TerminalStatus.Reconnecting;
                    Connect();
                }
            }
        }

        private void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears the account id, detaches and stops the checker, stops the heartbeat, disposes
        /// features, then detaches and closes the leaf. It clears neither _sessionId nor Status,
        /// and it leaves the checker and leaf objects in place for CreateLeaf to replace.
        /// </summary>
        private void Release()
        {
            _id = string.Empty;
            if (_connectionChecker != null)
            {
                _connectionChecker.Offlined -= ConnectionCheckerOnOfflined;
                _connectionChecker.Stop();
            }

            _heartRateKeeper?.Stop();
            ReleaseFeatures();
            if (_leaf != null)
            {
                _leaf.MessageArrived -= OnMessageArrived;
            }

            _leaf?.Close();
        }

        private void ReleaseFeatures()
        {
            // Keys are snapshotted with ToList, so neither loop enumerates the live key collection
            // while values are disposed and reset. The keys themselves stay, so the set of enabled
            // features survives the release.
            foreach (var k in _features.Keys.ToList())
            {
                (_features[k] as IDisposable)?.Dispose();
            }

            // Values are nulled after disposal, so GetFeature returns default until the next login
            // builds new instances.
            foreach (var k in _features.Keys.ToList())
            {
                _features[k] = null;
            }
        }

        /// <summary>
        /// Registered on the leaf in CreateLeaf. It fills AccountData only on ClientRequestMessage
        /// instances and returns other messages unchanged. Values are read at call time, so after
        /// Release the account id sent is empty.
        /// </summary>
        private Message SetAccountDataToMessage(Message message)
        {
            if (message is ClientRequestMessage msg)
            {
                msg.AccountData = GetAccountDataMessage() as ClientAccountMessage;
                return msg;
            }

            return message;
        }

        /// <summary>
        /// Null fields become empty strings, so a message built before the first login carries an
        /// empty id and session.
        /// </summary>
        private Message GetAccountDataMessage()
        {
            var msg = MessagePool.GetMessage<ClientAccountMessage>();
            msg.AccountId = _id ?? string.Empty;
            msg.AccountName = _terminalName ?? string.Empty;
            msg.SessionId = _sessionId ?? string.Empty;
            msg.Source = _loginSource;

            return msg;
        }

        /// <summary>
        /// The flag is set only after Release, and later calls skip the work, so repeated Dispose
        /// calls release only once.
        /// </summary>
        private void DoDispose()
        {
            if (!_disposed)
            {
                Release();
                _disposed = true;
            }
        }

        /// <summary>
        /// Follows the same sequence as LogOff, but with NewTerminalLogoffRequest, which also
        /// carries the user-defined flag; failures are only logged.
        /// </summary>
        public void DisConnect(LoginSource loginSource = LoginSource.ExamEnd)
        {
            try
            {
                SendStopPushStreamResult();
                using (var req = MessagePool.GetMessage<NewTerminalLogoffRequest>())
                {
                    req.Name = _terminalName;
                    req.Password = _password;
                    req.Source = loginSource;
                    req.IsUserDefinedAccount = _isUserDefined;
                    if (LogoffResult.Convert(_leaf.Send(req)).Status == LogoffStatus.Success)
                    {
                        Status = TerminalStatus.Offline;
                    }
                }

                Release();
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Disconnect terminal {_terminalName} error {ex}");
            }
        }

        /// <summary>
        /// True only for Success; Failed and Error both give false.
        /// </summary>
        public bool Register(string name, string password, string organization, string terminalMode)
        {
            return (BoxRegister(name, password, organization, terminalMode) == RegisterType.Success);
        }

        /// <summary>
        /// Remembers the organization and model for later automatic registration. Any non-OK reply
        /// is reported as Failed, and exceptions are reported as Error.
        /// </summary>
        public RegisterType BoxRegister(string name, string password, string organization, string terminalMode)
        {
            try
            {
                // Stored before the request is sent, so these values are kept even if the request
                // fails or throws.
                _organizationName = organization;
                _terminalMode = terminalMode;

                using (var req = MessagePool.GetMessage<AddTerminalAccountRequest>())
                {
                    req.TerminalName = name;
                    req.TerminalModel = _terminalMode;
                    req.TerminalPassword = password;
                    req.OrganizationName = _organizationName;
                    req.IsLive = true;

                    // Uses the name and password arguments, not the stored ones, so the registered
                    // account can differ from the one Connect logs in with.
                    return ResultMessage.Convert(_leaf.Send(req)) == CCR.OK ? RegisterType.Success : RegisterType.Failed;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Register terminal account error {ex}");
                return RegisterType.Error;
            }
        }

        /// <summary>
        /// Returns an empty string when there is no leaf, no reply or a logged exception. It can
        /// return null when the reply has no terminal record or the record's organization name is
        /// null.
        /// </summary>
        public string GetOrganizationName()
        {
            string remark = string.Empty;
            try
            {
                using (var req = MessagePool.GetMessage<FindTerminalByNameRequest>())
                {
                    req.TerminalName = _terminalName;
                    var response = _leaf?.Send(req);
                    if (response != null)
                    {
                        var ret = FindTerminalByNameResult.Convert(response);
                        if (ret != null)
                        {
                            remark = ret.Termianl?.OrganizationName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"Vcloud terminal get organization name by terminal   failed:{ex}");
            }
            return remark;
        }

        /// <summary>
        /// Returns the patient's shared report images as a materialized list of byte arrays. No
        /// reply, an unconvertible reply or an exception gives an empty list.
        /// </summary>
        public IEnumerable<byte[]> GetReportImagesByPatientId(string patientId)
        {
            try
            {
                using (var req = MessagePool.GetMessage<GetShareReportImageByPatientIdRequest>())
                {
                    req.PatientId = patientId;
                    var response = _leaf?.Send(req);
                    if (response != null)
                    {
                        var ret = GetShareReportImageByPatientIdResult.Convert(response);
                        if (ret != null)
                        {
                            return ret.ReportImages.Select(v => v.GetBytes()).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudTerminal GetReportByPatientId failed error {ex}");
            }

            return new List<byte[]>();
        }

        /// <summary>
        /// Returns the server's last log, power-on and power-off times for this terminal. It
        /// returns null when there is no leaf, no reply, no convertible result or an exception.
        /// </summary>
        public DeviceLastLogTimeInfo GetLastLogTimeFromServer()
        {
            try
            {
                using (var req = new GetDeviceLastLogTimeRequest())
                {
                    req.TerminalName = _terminalName;
                    var ret = _leaf?.Send(req);
                    if (ret != null)
                    {
                        var result = GetDeviceLastLogTimeResult.Convert(ret);
                        if (result != null)
                        {
                            return new DeviceLastLogTimeInfo(result.LastLogTime, result.LastTurnOnTime, result.LastTurnOffTime);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudTerminal GetLastLogTimeFromServer error:{ex}");
            }

            return null;
        }

        /// <summary>
        /// Splits the logs into pages of up to 100 input entries and sends one
        /// CreateDeviceLogsRequest per page. A DeviceLogInfo becomes one message, and a
        /// DeviceExamLogInfo becomes up to two, ExamStarted for a start time and ExamEnd for an end
        /// time, so a page can carry up to 200 messages. Other IDeviceLogInfo types are skipped.
        /// Empty input sends nothing, and an exception stops the remaining pages and is only
        /// logged.
        /// </summary>
        public void UploadDeviceLogs(IEnumerable<IDeviceLogInfo> deviceLogs)
        {
            try
            {
                var logArray = deviceLogs.ToArray();
                var list = new List<IEnumerable<IDeviceLogInfo>>();
                var pageSize = 100;
                // Example for 250 logs: at skipCount 0 it takes 100 and skips none, giving entries
                // 0 to 99; at 100 it takes 200 and skips 100, giving 100 to 199; at 200 it takes
                // 300 and skips 200, giving the last 50.
                for (var skipCount = 0; skipCount < logArray.Length; skipCount += 100)
                {
                    var page = logArray.Take(pageSize).Skip(skipCount).ToList();
                    pageSize += 100;
                    list.Add(page);
                }
                foreach (var logCollection in list)
                {
                    using (var req = new CreateDeviceLogsRequest())
                    {
                        var deviceLogMessages = new List<DeviceLogMessage>();
                        foreach (var deviceLog in logCollection)
                        {
                            if (deviceLog is DeviceLogInfo normalLog)
                            {
                                deviceLogMessages.Add(new DeviceLogMessage()
                                {
                                    DeviceLogId = IdHelper.Generate<string>(),
                                    DeviceLogType = normalLog.DeviceLogType,
                                    DeviceLogTime = normalLog.LogTime,
                                    LogContent = normalLog.LogContent
                                });
                            }
                            else if (deviceLog is DeviceExamLogInfo examLog)
                            {
                                if (examLog.StartTime.HasValue)
                                {
                                    deviceLogMessages.Add(new DeviceLogMessage()
                                    {
                                        DeviceLogId = IdHelper.Generate<string>(),
                                        DeviceLogType = DeviceLogType.ExamStarted,
                                        DeviceLogTime = examLog.StartTime.Value,
                                        PatientId = examLog.PatientId,
                                        ExamId = examLog.ExamId,
                                        LogContent = examLog.LogContent
                                    });
                                }

                                if (examLog.EndTime.HasValue)
                                {
                                    deviceLogMessages.Add(new DeviceLogMessage()
                                    {
                                        DeviceLogId = IdHelper.Generate<string>(),
                                        DeviceLogType = DeviceLogType.ExamEnd,
                                        DeviceLogTime = examLog.EndTime.Value,
                                        PatientId = examLog.PatientId,
                                        ExamId = examLog.ExamId,
                                        LogContent = examLog.LogContent
                                    });
                                }
                            }
                        }

                        req.DeviceLogs = deviceLogMessages;
                        req.TerminalName = _terminalName;
                        req.DeviceLogChannel = LogChannel.Terminal;
                        var ret = _leaf?.Send(req);
                        if (ret != null)
                        {
                            var result = CreateDeviceLogsResult.Convert(ret);
                            if (result != null)
                            {
                                var isSuccess = result.IsSuccess;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"vCloudTerminal UploadDeviceLogs error:{ex}");
            }
        }

        /// <summary>
        /// Releases the connection and suppresses the finalizer; repeated calls do nothing further.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reports terminal and camera resolutions with channel merging on and RTC support off. A
        /// non-OK reply is only logged, while an exception from Send reaches the caller.
        /// </summary>
        public void NotifyResolutionsToServer(DeviceResolutions deviveResolutions)
        {
            using (var request = new UpdateTerminalRelatedInfoRequest2
            {
                TerminalName = _terminalName,
                IsMergeChannel = true,
                TerminalWidth = deviveResolutions.TerminalWidth,
                TerminalHeight = deviveResolutions.TerminalHeight,
                CameraWidth = deviveResolutions.CameraWidth,
                CameraHeight = deviveResolutions.CameraHeight,
                IsSupportRtc = false,
            })
            {
                if (ResultMessage.Convert(_leaf.Send(request)) != CCR.OK)
                {
                    Logger.WriteLineError("UpdateTerminalRelatedInfoRequest failed," + deviveResolutions);
                }
            }
        }

        /// <summary>
        /// True only while the status is OrganizationMissing, which Connect sets when a
        /// non-user-defined account is unknown and no organization name is stored to register it
        /// under.
        /// </summary>
        public bool IsTerminalOrganizationMissging()
        {
            return Status == TerminalStatus.OrganizationMissing;
        }
    }
}
