using System;
using System.Timers;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;
using System.Threading.Tasks;
using log4net;

namespace FennoNo.SmartJobManager.Library.Session
{
    /// <summary>
    /// Base for the machine and user sessions: holds the current user, refreshes it from the server
    /// on demand, and listens for UDP packets until disposed.
    /// </summary>
    public abstract class Session : IDisposable
    {
        public event EventHandler SessionEnded;
        public int UserId { get; private set; }
        private Timer _refreshUserTimer;

        protected static readonly ILog log = LogManager.GetLogger(typeof(Session));

        /// <summary>
        /// True while a delayed refresh is waiting, so the cached user may be stale.
        /// </summary>
        public bool UpdatePending => RefreshUserTimer.Enabled;
        private Timer RefreshUserTimer
        {
            get
            {
                if (_refreshUserTimer == null)
                {
                    _refreshUserTimer = new Timer()
                    {
                        // random interval avoids all clients refreshing at the same time
                        Interval = new Random().Next(60, 300) * 1000
                    };
                    _refreshUserTimer.Elapsed += RefreshUserTimer_Elapsed;
                }
                return _refreshUserTimer;
            }
        }

        private void RefreshUserTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            GetUser();
        }

        /// <summary>
        /// Wait some time after this method is called to get updated user info.
        /// 
        /// e.g. - call this method after app sends to server that user has changed their profile.
        /// </summary>
        public void UpdateUser()
        {
            // Repeated update notices while waiting do not restart the timer, so the refresh is
            // never pushed further back.
            if (RefreshUserTimer.Enabled)
            {
                return;
            }
            RefreshUserTimer.Start();
        }

        /// <summary>
        /// Gets the user either from local storage or from server if was changed.
        /// 
        /// This method should be called at the app start, because - usually there should not be a user in the local storage. 
        /// If there will be a user (local storage) it will update it from the server later.
        /// </summary>
        public void GetUser()
        {
            // Stopping first clears UpdatePending, so a read of User meanwhile does not start
            // another GetUser.
            RefreshUserTimer.Stop();
            // In some cases updates of client info comes too fast one after another. Lock ensures that users from server are processed in order.
            // locks this block of code for each instance
            lock (lockobject)
            {
                // Blocks the calling thread until the server answers. The cached user is read, not
                // User, which would call this again, and kept when the server returns none.
                _user = Task.Run(() => ApiCallerAccessor.Caller.GetUser(_user.Username, true)).Result ?? _user;
                UserId = _user.Id;
            }
            SessionManager.FireSessionChanged();            
        }

        private User _user { get; set; }
        /// <summary>
        /// The session's user, refreshed from the server when an update is pending.
        /// </summary>
        public User User
        {
            get
            {
                // A pending refresh forces a synchronous fetch on read instead of waiting for the
                // timer.
                if (_user == null || RefreshUserTimer.Enabled)
                {
                    GetUser();
                }
                return _user;
            }
        }
        public string ProjectSearch { get; set; }
        public SearchMode SearchMode { get; set; }
        public SearchProperty SearchProperty { get; set; }
        public bool AreOptionsVisible { get; set; }
        private readonly object lockobject = new object();

        protected Session(User user)
        {
            // The constructor needs a non-null user because UserId is read from it at once.
            _user = user;
            UserId = user.Id;
            SearchMode = SearchMode.Contains;
            SearchProperty = SearchProperty.CodeOrName;

            // Subscribes to a static event; Dispose must unsubscribe or the session stays
            // reachable and keeps handling packets.
            UdpClientHandler.PacketReceived += UdpClientHandlerOnPacketReceived;
        }

        protected void OnSessionEnded()
        {
            // Listeners run before the server logout call, so they still see the session state.
            SessionEnded?.Invoke(this, EventArgs.Empty);
            ApiCallerAccessor.Caller.LogoutUser();
        }

        protected void PresentPopupAction(Packet p)
        {
            try
            {
                JobManager.ShowNotification(JsonConvert.DeserializeObject<PopupAction>(p.Message));
            }
            catch
            {
                // Bad popup payloads are only logged so one malformed packet cannot break packet
                // handling.
                log.Error($"Invalid data received for popup action");
            }
        }

        protected abstract void UdpClientHandlerOnPacketReceived(object sender, Packet e);

        public virtual void Dispose()
        {
            _refreshUserTimer?.Stop();
            _refreshUserTimer = null;
            UdpClientHandler.PacketReceived -= UdpClientHandlerOnPacketReceived;
        }
    }
}
