/*
 * Keeps the process-wide connection to the server and the machine and user sessions that depend on
 * it. Connect looks up the user, creates the machine session and loads jobs; only then does it
 * mark the client connected and start listening for ping packets. Any failure starts a
 * reconnection timer that calls Connect again. While connected, a connection checker timer
 * disconnects and schedules a reconnect unless a ping packet restarts it first. When CSV server
 * selection is enabled, the server is chosen from the machine's IP addresses and rechecked on
 * every connect and on every address change.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Timers;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Environment = System.Environment;
using Timer = System.Timers.Timer;
using log4net;
using log4net.Repository.Hierarchy;
using FennoNo.SmartJobManager.Library.ServerSelection;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ServerConfiguration;
using FennoNo.SmartJobManager.Windows.Control;
using PopupAction = FennoNo.SmartJobManager.Library.UdpCaller.PopupAction;
namespace FennoNo.SmartJobManager.Library.Session
{
    /// <summary>
    /// Use only as "Static" class from any thread
    /// </summary>
    public static class SessionManager
    {
        private static readonly ILog log;
        private static readonly IServerSelectionService _serverSelectionService;
        private const int IdMaxValue = Int32.MaxValue - 7;

        static SessionManager()
        {
            log = LogManager.GetLogger(typeof(SessionManager));

            // Server selection is set up once, in the static constructor. A failure is only
            // logged, and in that case no IpAddressChanged handler is attached.
            if (UniversalSettings.AlterServerInfo)
            {
                try
                {
                    _serverSelectionService = new FennoNo.SmartJobManager.Library.ServerConfiguration.ServerSelectionService();
                    _serverSelectionService.Initialize(UniversalSettings.AlterServerInfoCsvFile);

                    UniversalSettings.SelectedServerInfo = _serverSelectionService.SelectServer(NetworkManager.IpAddresses);

                    NetworkManager.IpAddressChanged += NetworkManagerOnIpAddressChanged;
                }
                catch (Exception ex)
                {
                    log.Error($"Error on load server info from csv file.", ex);
                }
            }
        }

        private static Timer _connectionCheckerTimer;
        private static Timer connectionCheckerTimer
        {
            get
            {
                if (_connectionCheckerTimer == null)
                {
                    // Both timers fire every 1 minute 45 seconds (105000 ms) and keep repeating
                    // until stopped, since AutoReset keeps its default of true.
                    _connectionCheckerTimer = new Timer() { Interval = new TimeSpan(0, 1, 45).TotalMilliseconds };
                    _connectionCheckerTimer.Elapsed += ConnectionCheckerTimerElapsed;
                }
                return _connectionCheckerTimer;
            }
        }
        private static Timer _reconnectionTimer;
        private static Timer reconnectionTimer
        {
            get
            {
                if (_reconnectionTimer == null)
                {
                    _reconnectionTimer = new Timer() { Interval = new TimeSpan(0, 1, 45).TotalMilliseconds };
                    _reconnectionTimer.Elapsed += ReconnectionTimerElapsed;
                }
                return _reconnectionTimer;
            }
        }

        private static bool _isConnected;

        private static ILanguageController _languageController;

        /// <summary>
        /// Informs whether there is a connection to the server,
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            // Setting the current value again does nothing. Setting it to false first clears jobs
            // and logs out any user session, then stores the state and raises
            // ConnectionStateChanged.
            private set
            {
                if (_isConnected == value)
                {
                    return;
                }

                if (value == false)
                {
                    JobManager.ClearJobs();
                    UserSession?.Logout();
                }

                _isConnected = value;
                ConnectionStateChanged?.Invoke(null, value);
            }
        }

        public static bool IsReconnecting
        {
            get;
            private set;
        }

        public static void OnAppExit()
        {
            // Jobs are kept on exit only with machine-session authentication; the UDP client is
            // closed in every mode.
            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
            {
                JobManager.DeleteAll();
            }

            UdpClientHandler.Client.CloseUdp();
        }

        /// <summary>
        /// Use to check if the <see cref="IsConnected"/> has changed.
        /// </summary>
        public static event EventHandler<bool> ConnectionStateChanged;
        /// <summary>
        /// Use to check if <see cref="CurrentSession"/>, <see cref="UserSession"/> has changed.
        /// </summary>
        public static event EventHandler SessionChanged;

        /// <summary>
        /// Use to check if <see cref="CurrentServerInfo"/> has changed.
        /// </summary>
        public static event EventHandler ServerInfoChanged;

        public static ServerInfoModel CurrentServerInfo => ServerInfoModel.CurrentServerInfo;

        public static void FireServerInfoChanged()
        {
            ServerInfoChanged?.Invoke(null, EventArgs.Empty);
        }


        public static MachineSession MachineSession { get; set; }

        public static UserSession UserSession { get; set; }

        public static ILanguageController LanguageController
        {
            get
            {
                if (_languageController == null)
                {
                    _languageController = new LanguageController();
                }
                return _languageController;
            }
        }

        /// <summary>
        /// The user session takes precedence; the machine session is used only when no user session
        /// exists.
        /// </summary>
        public static Session CurrentSession => UserSession != null ? UserSession : MachineSession;

        public static bool IsUserLoggedIn
        {
            get
            {
                //to be safe
                if (CurrentSession == null)
                {
                    return false;
                }
                // A session whose user id is 0 counts as not logged in.
                return CurrentSession.UserId != 0;
            }
        }

        public static void FireSessionChanged()
        {
            SessionChanged?.Invoke(null, EventArgs.Empty);
        }


        public static async Task Connect()
        {
            if (UniversalSettings.AlterServerInfo)
            {
                // With selection enabled, the server is chosen again on each connect. A different
                // choice drops an existing connection and rebuilds the API caller, so the rest of
                // Connect talks to the new address.
                ServerInfo selected = _serverSelectionService.SelectServer(NetworkManager.IpAddresses);
                if (UniversalSettings.SelectedServerInfo != selected)
                {
                    if (IsConnected)
                    {
                        IsReconnecting = true;
                        //connect on new address
                        Disconnect();
                    }
                    UniversalSettings.SelectedServerInfo = selected;
                    ApiCallerAccessor.RefreshCaller();
                }
            }
            // A client that is still connected returns here. After a server change, Disconnect has
            // already cleared the flag, so the connect continues.
            if (IsConnected)
            {
                IsReconnecting = false;
                return;
            }
            // Any pending reconnect is cancelled because this attempt replaces it; both failure
            // paths below start the timer again.
            reconnectionTimer.Stop();

            User user = null;
            try
            {
                user = await ApiCallerAccessor.Caller.GetUser(Environment.UserName, UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession);
                ApiModels.ServerInfoModel.CallUpdateServerInfo();
                // Outside machine-session mode, the looked-up user is replaced by one that holds
                // only the current user name. As a result, the null check below can only trigger
                // for machine-session logins.
                if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
                {
                    user = new User
                    {
                        Username = Environment.UserName
                    };
                }

                if (user == null)
                {
                    JobManager.ShowNotification(new PopupAction
                    {
                        Type = PopupAction.ActionTypes.Error,
                        Title = LanguageController.GetTranslation("Error") ?? "",
                        Text = $"{string.Format(LanguageController.GetTranslation("UserDoesNotExist"), Environment.UserName)}. {LanguageController.GetTranslation("ContactAdministrator")}"
                    });

                    // The throw lands in the catch below, so a missing user is handled like an
                    // unreachable server: it is logged and retried by the reconnection timer.
                    throw new SmartJobManagerException("User doesn't exist");
                }
            }
            catch (Exception ex1)
            {
                log.Info($"Failed connecting to server {UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}, reconnecting in 1,5 minutes", ex1);
                reconnectionTimer.Start();
                IsReconnecting = false;
                return;
            }

            // The machine session is created before jobs load, so a failed load leaves it in place
            // while the client stays disconnected; the next attempt replaces it.
            MachineSession?.Dispose();
            MachineSession = new MachineSession(user);

            // Jobs are loaded on a pool thread, and the result decides whether connecting
            // finishes.
            bool jobsReady = await Task.Run(async () =>
           {
               try
               {
                   await JobManager.RefreshJobs(false);
               }
               catch (Exception ex)
               {
                   log.Error($"Failed initial job load", ex);
                   reconnectionTimer.Start();
                   return false;
               }
               return true;
           });
            // Only after a successful load is the ping listener attached, the checker started and
            // the client marked connected.
            if (jobsReady)
            {
                UdpClientHandler.PacketReceived += UdpClientHandler_PacketReceived;

                connectionCheckerTimer.Start();
                IsReconnecting = false;
                IsConnected = true;
                log.Info($"Successfully connected to sever {ApiCallerAccessor.Caller.BaseAddress}");
                JobManager.notificationShower = null;
                // Jobs already present are rechecked with an Add action once the client is
                // connected.
                if (JobManager.JobCount > 0)
                {
                    JobManager.RecheckJobsList(NotifyCollectionChangedAction.Add);
                }
            }
        }

        public static void Disconnect()
        {
            if (!IsConnected)
            {
                return;
            }
            // Session teardown, timer stops and unsubscribing from packets happen only when a
            // machine session exists. IsConnected is set to false in either case, and that in turn
            // clears jobs and logs out any user session still set.
            if (MachineSession != null)
            {
                MachineSession.Dispose();
                MachineSession = null;
                if (UserSession != null)
                {
                    UserSession.Dispose();
                    UserSession = null;
                }

                // Callers such as OnServerSettingsChanged and the connection checker undo this
                // stop by starting the reconnection timer right after.
                reconnectionTimer.Stop();
                connectionCheckerTimer.Stop();
                UdpClientHandler.PacketReceived -= UdpClientHandler_PacketReceived;
                JobManager.notificationShower = null;
            }
            IsConnected = false;
        }

        public static void CreateUserSession(User user, TimeSpan timeout)
        {
            // A session it replaces is ended without the logout: its timers stop and it no
            // longer reports.
            if (UserSession != null)
            {
                UserSession.SessionEnded -= UserSession_SessionEnded;
                UserSession.Dispose();
            }
            // Each user session runs its own keep-alive and optional timeout. The language
            // switches to the user's, and jobs reload in the background without being awaited.
            UserSession = new UserSession(user, timeout);
            UserSession.SessionEnded += UserSession_SessionEnded;
            LanguageController.ChangeCulture(user.Lang);
            Task.Run(() => JobManager.RefreshJobs(false));
            SessionChanged?.Invoke(null, EventArgs.Empty);
        }
        private static void UserSession_SessionEnded(object sender, EventArgs e)
        {
            // Unsubscribes before disposing so a late timer tick cannot run this cleanup twice.
            // Only the session that ended is disposed; a newer one stays.
            var session = (UserSession)sender;
            session.SessionEnded -= UserSession_SessionEnded;
            session.Dispose();
            if (UserSession != session)
            {
                return;
            }
            // When the ending session is still the current one, the manager falls back to the
            // default culture, announces the change, and clears the price and all jobs.
            UserSession = null;
            LanguageController.ChangeCulture();
            SessionChanged?.Invoke(null, EventArgs.Empty);
            JobManager.ClearPrice();
            JobManager.DeleteAll();
        }

        /// <summary>
        /// The server settings were reset: the connection is dropped and a reconnect scheduled, as
        /// the connection checker does.
        /// </summary>
        public static void OnServerSettingsChanged()
        {
            Disconnect();
            reconnectionTimer.Start();
        }

        public static void ResetConnectionChecker()
        {
            // Restarting the timer begins a fresh interval, so each ping pushes the disconnect
            // another 1 minute 45 seconds away.
            connectionCheckerTimer.Stop();
            connectionCheckerTimer.Start();
        }

        private static void ConnectionCheckerTimerElapsed(object sender, EventArgs e)
        {
            // No ping arrived within the interval, so the connection is treated as lost and a
            // reconnect is scheduled.
            Disconnect();
            reconnectionTimer.Start();
        }

        /// <summary>
        /// Each tick retries Connect, which stops this timer before its attempt and starts it again
        /// only on failure.
        /// </summary>
        private static async void ReconnectionTimerElapsed(object sender, EventArgs e)
        {
            await Connect();
        }

        private static void UdpClientHandler_PacketReceived(object sender, Packet e)
        {
            log.Info($"Session Manager UdpClientHandler_PacketReceived event!");
            // Only PingLogin packets count as a sign that the server is alive; all other packets
            // are logged and ignored here.
            if (e.PacketType == Packet.MessageTypes.PingLogin)
            {
                ResetConnectionChecker();
            }
        }

        private static async void NetworkManagerOnIpAddressChanged(object sender, EventArgs e)
        {
            // An address change with no known addresses does not trigger a connect; otherwise
            // Connect re-runs server selection for the new addresses.
            if (NetworkManager.IpAddresses != null)
            {
                await Connect();
            }
        }
    }
}
