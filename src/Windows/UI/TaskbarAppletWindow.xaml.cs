/*
 * Popup pinned to the bottom-right of the work area that shows the signed-in user, a server link
 * and account balances. When built with a number of seconds, it is instead a short-lived notice
 * that hides itself. Its display properties read the shared SessionManager state on demand and are
 * re-announced through NotifyOfPropertyChange when connection, load or render events arrive.
 * Balances are reloaded on load and from the refresh button through RefreshBalancesAsync.
 * Deactivation, the timer, banner buttons and session end all hide the popup by setting Showing to
 * false, and ClosingAnimation_Completed is where the window actually closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using log4net;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.Properties;
using FennoNo.SmartJobManager.Windows.UI.Controls;
using FennoNo.SmartJobManager.Windows.Utils;
using Session = FennoNo.SmartJobManager.Library.Session.Session;

namespace FennoNo.SmartJobManager.Windows.UI
{
    /// <summary>
    /// Interaction logic for TaskbarAppletWindow.xaml
    /// </summary>
    public partial class TaskbarAppletWindow : PropertyChangedWindow
    {
        private readonly ILog _log;
        /// <summary>
        /// Created only by the timed constructor; null for windows built with the parameterless
        /// one.
        /// </summary>
        private readonly DispatcherTimer _hideTimer;

        private bool _showing;
        /// <summary>
        /// Starts Hidden, so the loading indicator is invisible but keeps its layout space.
        /// </summary>
        private Visibility _isLoadingVisible = Visibility.Hidden;

        public ObservableCollection<BalanceViewModel> Balances { get; } = new ObservableCollection<BalanceViewModel>();

        /// <summary>
        /// Interactive variant: listens for connection changes and releases that handler in
        /// Unloaded; the session-ended handler is attached only if a session exists at construction
        /// time.
        /// </summary>
        public TaskbarAppletWindow()
        {
            _log = LogManager.GetLogger(typeof(TaskbarAppletWindow));
            
            InitializeComponent();
            WindowTools.AlignToBottomRight(this);
            
            Unloaded += TaskbarAppletWindow_Unloaded;
            SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;

            if (CurrentUser != null)
            {
                CurrentUser.SessionEnded += CurrentSession_SessionEnded;
            }
        }

        /// <summary>
        /// Timed variant: it neither subscribes to session events nor registers the Unloaded
        /// cleanup, and ShowActivated is false so it does not take focus. The timer starts here, so
        /// with secondsToShow 5 the first tick comes 5 seconds after construction; 90 is normalised
        /// by TimeSpan to 1 minute 30 seconds.
        /// </summary>
        public TaskbarAppletWindow(int secondsToShow)
        {
            _log = LogManager.GetLogger(typeof(TaskbarAppletWindow));

            _hideTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, secondsToShow) };
            _hideTimer.Tick += HideTimer_Tick;
            InitializeComponent();
            WindowTools.AlignToBottomRight(this);
            ShowActivated = false;

            _hideTimer.Start();
        }

        /// <summary>
        /// Change-checked, so redundant sets raise no notification.
        /// </summary>
        public bool Showing
        {
            get => _showing;
            set
            {
                if (value == _showing)
                {
                    return;
                }

                _showing = value;
                NotifyOfPropertyChange(() => Showing);
            }
        }

        public Visibility IsLoadingVisible
        {
            get => _isLoadingVisible;
            set
            {
                if (value == _isLoadingVisible)
                {
                    return;
                }

                _isLoadingVisible = value;
                NotifyOfPropertyChange(() => IsLoadingVisible);
            }
        }

        public string AppletTitle => Constants.Branding;
        public string WindowIcon => $"/SmartJobManager;component/UI/Images/AppIcons/{Constants.Branding}.ico";

        public bool Connected => SessionManager.IsConnected;
        public bool Reconnecting => SessionManager.IsReconnecting;
        /// <summary>
        /// Falls back to an empty model so bindings get a non-null object when no server info is
        /// known.
        /// </summary>
        public ServerInfoModel CurrentServerInfo => SessionManager.CurrentServerInfo ?? new ServerInfoModel();

        /// <summary>
        /// A null Link gives about:blank; a non-null Link is passed to the Uri constructor, which
        /// throws if it is not a valid absolute URI.
        /// </summary>
        public Uri ServerUri => CurrentServerInfo.Link != null ? new Uri(CurrentServerInfo.Link) : new Uri("about:blank");

        public Visibility ResourcesVisibility => CurrentUser != null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Fullname "A B" with Username "ab" gives "A B (ab)"; without a user the text
        /// distinguishes a reachable server from an offline one.
        /// </summary>
        public string LoginInfo
        {
            get
            {
                if (CurrentUser != null)
                {
                    return CurrentUser.User.Fullname + " (" + CurrentUser.User.Username + ")";
                }

                return SessionManager.IsConnected ? Properties.Resources.PleaseLogin : Properties.Resources.ServerOffline;
            }
        }

        /// <summary>
        /// Hidden until the window has loaded; re-announced from ContentRendered, when IsLoaded is
        /// already true.
        /// </summary>
        public Visibility BorderVisible => IsLoaded ? Visibility.Visible : Visibility.Hidden;

        /// <summary>
        /// Machine-session mode returns the current session directly; other modes return it only
        /// once a user session exists, so a connected but logged-out client yields null.
        /// </summary>
        public Session CurrentUser
        {
            get
            {
                if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession)
                {
                    return SessionManager.CurrentSession;
                }

                return SessionManager.UserSession == null ? null : SessionManager.CurrentSession;
            }
        }
        
        public bool IsRefreshButtonVisible => CurrentUser != null;

        /// <summary>
        /// Maps the visibility-typed loading property to a bool so RefreshBalancesAsync can use it
        /// as a busy flag.
        /// </summary>
        private bool IsLoading
        {
            get => IsLoadingVisible == Visibility.Visible;
            set => IsLoadingVisible = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Connected and LoginInfo change with every connection state; CurrentUser is re-announced
        /// only on connect (e true), when a session may have appeared.
        /// </summary>
        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            NotifyOfPropertyChange(() => Connected);
            NotifyOfPropertyChange(() => LoginInfo);

            if (e)
            {
                NotifyOfPropertyChange(() => CurrentUser);
            }
        }

        private void CurrentSession_SessionEnded(object sender, EventArgs e)
        {
            Showing = false;
        }

        private async void TaskbarAppletWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            await RefreshBalancesAsync();
        }

        /// <summary>
        /// The first render is where the border becomes visible and the popup is marked as showing.
        /// </summary>
        private void TaskbarAppletWindowElement_ContentRendered(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => BorderVisible);
            Showing = true;
        }

        private void TaskbarAppletWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            SessionManager.ConnectionStateChanged -= SessionManager_ConnectionStateChanged;

            if (CurrentUser != null)
            {
                CurrentUser.SessionEnded -= CurrentSession_SessionEnded;
            }
        }

        /// <summary>
        /// Only a window with ShowActivated true takes focus once opened; the timed variant leaves
        /// the active window alone.
        /// </summary>
        private void OpeningAnimtion_Completed(object sender, EventArgs e)
        {
            if (ShowActivated)
            {
                Activate();
            }
        }

        private void ClosingAnimation_Completed(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Clicking outside an activated window deactivates it and so hides it.
        /// </summary>
        private void TaskbarAppletWindowElement_Deactivated(object sender, EventArgs e)
        {
            Showing = false;
        }

        /// <summary>
        /// Hides the window on the first tick and detaches the handler, so later ticks do nothing
        /// here.
        /// </summary>
        private void HideTimer_Tick(object sender, EventArgs e)
        {
            Showing = false;
            _hideTimer.Tick -= HideTimer_Tick;
        }

        /// <summary>
        /// Opens the link with the shell's default handler; Handled is set only on success, and a
        /// failure is logged rather than shown.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
            catch (Exception exception)
            {
                _log.Error($"Error during loading {e.Uri}", exception);
            }
        }

        private void Banner_ButtonClicked(object sender, EventArgs e)
        {
            Showing = false;
        }
        
        private async void RefreshButtonOnClick(object sender, RoutedEventArgs e)
        {
            await RefreshBalancesAsync();
        }

        /// <summary>
        /// Returns early while a refresh is running or no user is present; the flag is set on the
        /// UI thread before the first await, so a second click during the call is ignored. After
        /// the API update, each balance of the current session user is expanded by ConvertBalance
        /// into zero or more view models; ToList materialises them all before any is added, so a
        /// conversion error leaves the list empty, and finally always clears the busy flag.
        /// </summary>
        private async Task RefreshBalancesAsync()
        {
            if (IsLoading || CurrentUser == null)
            {
                return;
            }

            IsLoading = true;
            try
            {
                Balances.Clear();
                await ApiCallerAccessor.Caller.UpdateCurrentUserAccounts();
                var converter = new AccountConvertor();
                SessionManager.CurrentSession.User.Balances
                              .SelectMany(converter.ConvertBalance)
                              .ToList()
                              .ForEach(account => Balances.Add(account));
            }
            catch (Exception exception)
            {
                _log.Error($"An unexpected error occurred during balances refresh.", exception);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
