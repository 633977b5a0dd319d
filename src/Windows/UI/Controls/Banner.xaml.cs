/*
 * Title bar control for popup windows that shows a title, subtitle, optional nested content, and
 * login, logout, minimize, maximize and close buttons. The button handlers mostly raise plain
 * events and leave the response to the parent. The login handler also opens the login prompt, and
 * the logout handler ends the session itself. Visibility of the login parts comes from computed
 * properties that read the shared SessionManager and UniversalSettings state on each access. Their
 * changes are announced by hand through PropertyChanged, once on Loaded and again whenever the
 * connection state changes. The connection subscription lasts from Loaded to Unloaded.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.Control;

namespace FennoNo.SmartJobManager.Windows.UI.Controls
{
    [ContentProperty("BannerContent")]
    public partial class Banner : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The three bool dependency properties register without metadata, so they default to false
        /// until set in markup; IsMinimized is also written by the minimize and maximize handlers
        /// below.
        /// </summary>
        public static readonly DependencyProperty IsCloseVisibleProperty = DependencyProperty.Register(nameof(IsCloseVisible), typeof(bool), typeof(Banner));
        public static readonly DependencyProperty IsMinimizeVisibleProperty = DependencyProperty.Register(nameof(IsMinimizeVisible), typeof(bool), typeof(Banner));
        public static readonly DependencyProperty IsMinimizedProperty = DependencyProperty.Register(nameof(IsMinimized), typeof(bool), typeof(Banner));
        /// <summary>
        /// Title and subtitle default to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty BannerTitleProperty = DependencyProperty.Register(nameof(BannerTitle), typeof(string), typeof(Banner), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty BannerSubtitleProperty = DependencyProperty.Register(nameof(BannerSubtitle), typeof(string), typeof(Banner), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Receives whatever is placed between the Banner tags in XAML, because the class's
        /// ContentProperty attribute names it; ContentVisible reads it.
        /// </summary>
        public static readonly DependencyProperty BannerContentProperty = DependencyProperty.Register(nameof(BannerContent), typeof(object), typeof(Banner), new PropertyMetadata(null));
        
        /// <summary>
        /// Events without payload; the parent decides what a click means.
        /// </summary>
        public event EventHandler LoginButtonClicked;
        public event EventHandler CloseButtonClicked;
        public event EventHandler MinimizeButtonClicked;
        public event EventHandler MaximizeButtonClicked;
        /// <summary>
        /// Raised by hand for the computed properties below, since they read shared session state
        /// rather than dependency properties and WPF cannot observe their changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsCloseVisible
        {
            get => (bool)GetValue(IsCloseVisibleProperty);
            set => SetValue(IsCloseVisibleProperty, value);
        }
        
        public bool IsMinimizeVisible
        {
            get => (bool)GetValue(IsMinimizeVisibleProperty);
            set => SetValue(IsMinimizeVisibleProperty, value);
        }
        
        public bool IsMinimized
        {
            get => (bool)GetValue(IsMinimizedProperty);
            set => SetValue(IsMinimizedProperty, value);
        }

        public string BannerTitle
        {
            get => (string)GetValue(BannerTitleProperty);
            set => SetValue(BannerTitleProperty, value);
        }

        public string BannerSubtitle
        {
            get => (string)GetValue(BannerSubtitleProperty);
            set => SetValue(BannerSubtitleProperty, value);
        }

        public object BannerContent
        {
            get => GetValue(BannerContentProperty);
            set => SetValue(BannerContentProperty, value);
        }
        
        /// <summary>
        /// True only when all four hold: the flag allows it, authentication is not per machine, a
        /// connection exists and no user session is open; a connected machine-session setup gives
        /// false whatever the other values are.
        /// </summary>
        public bool IsLoginVisible => 
            ShowLoginButton &&
            UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession && 
            SessionManager.IsConnected &&
            !UserLoggedIn;

        public bool IsLoginLogoutVisible => UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession;

        public bool UserLoggedIn => SessionManager.UserSession != null;

        /// <summary>
        /// Plain CLR property without change notification; it is read only when IsLoginVisible is
        /// evaluated, so it should be set before the control loads.
        /// </summary>
        public bool ShowLoginButton { get; set; } = true;
        
        /// <summary>
        /// Recomputed on each read and announced from the Loaded handler.
        /// </summary>
        public bool ContentVisible => BannerContent != null;

        public Banner()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A connection change can alter both IsConnected and the user session, so both dependent
        /// properties are re-raised; the bool argument is unused because the getters read the live
        /// state.
        /// </summary>
        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoginVisible)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserLoggedIn)));
        }

        /// <summary>
        /// Listeners hear about the click first. The login prompt is then started off the UI thread
        /// only when a credentials window instance exists and reports it is not showing; with a
        /// null Instance the null-conditional yields null, which is not equal to false, so nothing
        /// is shown.
        /// </summary>
        private void Login_Click(object sender, RoutedEventArgs e)
        {
            LoginButtonClicked?.Invoke(this, EventArgs.Empty);

            if (LoginCredentialsWindow.Instance?.Showing == false)
            {
                Task.Run(() => new NotificationProvider().ShowLogin());
            }
        }

        /// <summary>
        /// Clears the stored user credentials before ending the user session. If either step
        /// throws, the connection is dropped and re-established on a background task that awaits
        /// the connect internally, so the click returns at once.
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UniversalSettings.ResetUserAuthInfoSettings();
                SessionManager.UserSession?.Logout();
            }
            catch (Exception)
            {
                SessionManager.Disconnect();
                Task.Run(async () => { await SessionManager.Connect(); });
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// IsMinimized is updated before the event fires, in both this and the minimize handler, so
        /// handlers already see the new state.
        /// </summary>
        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            IsMinimized = false;
            MaximizeButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            IsMinimized = true;
            MinimizeButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Subscribes to connection changes for as long as the control is in the tree, then
        /// announces each computed property once so bindings pick up the state current at load
        /// time.
        /// </summary>
        private void NotificationHeader_Loaded(object sender, RoutedEventArgs e)
        {
            SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ContentVisible)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoginVisible)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserLoggedIn)));
        }

        /// <summary>
        /// Removes the subscription made on Loaded, keeping the pair balanced if the control is
        /// loaded and unloaded repeatedly.
        /// </summary>
        private void NotificationHeader_Unloaded(object sender, RoutedEventArgs e)
        {
            SessionManager.ConnectionStateChanged -= SessionManager_ConnectionStateChanged;
        }
    }
}
