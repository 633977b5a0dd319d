/*
 * A single login window, created lazily, that lets a user sign in by username and password, by
 * PIN, by card, or by choosing from a user list, depending on the UniversalSettings flags. Most
 * properties are computed from those flags and the three mode flags, and the code raises
 * PropertyChanged by hand whenever a dependent value changes. Setting Showing plays the opening
 * storyboard or the slide-out animation, and ClosingAnimation_Completed then hides the window and
 * resets the inputs and mode. TryLogin builds an AuthInfo from stored remember-me data or from the
 * active mode's input, then validates it through ApiCallerAccessor.Caller. On success it may store
 * the credentials, creates the session and closes; on failure it plays an error storyboard. In
 * user-list mode, typing in UserSearch drives the searcher, whose events fill Users.
 */
using log4net;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.Control;
using FennoNo.SmartJobManager.Windows.Properties;
using FennoNo.SmartJobManager.Windows.UI.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace FennoNo.SmartJobManager.Windows.UI
{
    /// <summary>
    /// Interaction logic for LoginCredentialsWindow.xaml
    /// </summary>
    public partial class LoginCredentialsWindow : Window, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The window is built only when Instance is first read. Because the constructor subscribes
        /// to static events and calls Show, that first read has those side effects.
        /// </summary>
        private static readonly Lazy<LoginCredentialsWindow> lazy = new Lazy<LoginCredentialsWindow>(() => new LoginCredentialsWindow());
        /// <summary>
        /// Gets the LoginCredentialsWindow.xaml window instance.
        /// </summary>
        public static LoginCredentialsWindow Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private readonly static ILog log = LogManager.GetLogger(typeof(LoginCredentialsWindow));
        /// <summary>
        /// Looks up the format and hint strings used below (Jobs, LoginHint*) by key.
        /// </summary>
        private readonly static ResourceManager resources = new ResourceManager(typeof(Resources));

        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _showing;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value does not
        /// change. True opens the window at once. False only starts the slide-out; the window
        /// becomes hidden and IsClosed becomes true later, in ClosingAnimation_Completed.
        /// </summary>
        public bool Showing
        {
            get
            {
                return _showing;
            }
            set
            {
                _showing = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Showing)));
                if (value)
                {
                    // Start opening animation
                    var animation = FindResource("OpeningAnimationUsernamePassword") as Storyboard;
                    // FindResource throws if the key is missing, and the as-cast yields null if
                    // the resource is not a Storyboard, so both storyboards must exist in the XAML
                    // resources.
                    animation.Begin();

                    //Show Window
                    IsClosed = false;
                    IsLoading = false;
                    this.Visibility = Visibility.Visible;
                    // Clearing the selection on each opening leaves the login button disabled in
                    // user-list mode, through UsersList_SelectionChanged, until a user is picked
                    // again.
                    UsersList.SelectedIndex = -1;
                }
                else
                {
                    // Close window
                    Dispatcher.Invoke(() =>
                    {
                        // Start closing animation
                        Thickness target = new Thickness(355, 0, 0, 0);
                        // Only the left margin changes, by 355, while the current top margin is
                        // kept. The border slides out sideways from wherever it sits, including
                        // the lowered position set by Banner_MinimizeButtonClicked.
                        target.Top = WindowBorder.Margin.Top; //Push againts side
                        WindowTools.AnimateMargin(WindowBorder, target, new PowerEase() { EasingMode = EasingMode.EaseIn }, ClosingAnimation_Completed);
                        WindowTools.AnimateOpacity(WindowBorder, 0);
                    });
                }
            }

        }

        public string WindowIcon
        {
            get
            {
                // Builds an application-relative resource path, so an icon named after the
                // branding constant must be embedded in the assembly.
                return "/SmartJobManager;component/UI/Images/AppIcons/" + Constants.Branding + ".ico";
            }
        }
        public string WindowTitle
        {
            get
            {
                return Constants.Branding + " " + Properties.Resources.Login;
            }
        }

        public string JobCountText
        {
            get
            {
                // The "Jobs" resource is used as a composite format string, with {0} replaced by
                // JobManager.JobCount. JobManager_JobsListChanged re-raises this property so the
                // text follows the count.
                return string.Format(resources.GetString("Jobs"), JobManager.JobCount);
            }
        }

        private bool _showPassword;
        private bool _showPin;
        private bool _showSwipeCard;
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// PIN wins over password when both flags are set. In card mode both are false, so the
        /// placeholder is empty.
        /// </summary>
        public string PasswordPlaceholderText
        {
            get
            {
                if (ShowPin)
                {
                    return Properties.Resources.Pin;
                }
                else if (ShowPassword)
                {
                    return Properties.Resources.Password;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// These Visibility getters re-read UniversalSettings on each call. No code here raises
        /// PropertyChanged for them, so a binding shows the value read when it was first evaluated.
        /// </summary>
        public Visibility UserPassVisible
        {
            get
            {
                if (!UniversalSettings.HasAuthenticationByUserAndPassword)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Truth table for the next four getters. With password and PIN both enabled,
        /// PasswordVisible and PinVisible are Collapsed while PinPassVisible and PinOrPassVisible
        /// are Visible. With only PIN enabled, only PinVisible and PinOrPassVisible are Visible.
        /// </summary>
        public Visibility PasswordVisible
        {
            get
            {
                if (!UniversalSettings.HasAuthenticationByUserAndPassword || UniversalSettings.HasAuthenticationByPin)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility PinVisible
        {
            get
            {
                if (!UniversalSettings.HasAuthenticationByPin || UniversalSettings.HasAuthenticationByUserAndPassword)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility PinPassVisible
        {
            get
            {
                if (!UniversalSettings.HasAuthenticationByPin || !UniversalSettings.HasAuthenticationByUserAndPassword)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility PinOrPassVisible
        {
            get
            {
                if (!UniversalSettings.HasAuthenticationByPin && !UniversalSettings.HasAuthenticationByUserAndPassword)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility LoginByPinVisible
        {
            get
            {
                if (!UniversalSettings.HasAuthenticationByPin)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility LoginByCardVisible
        {
            get
            {
                if (!UniversalSettings.HasAuthenticationByCard)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// The two image getters use opposite conditions, so at any time exactly one of the two
        /// icons carries the "-press" suffix. Outside card mode the normal-login icon is the
        /// pressed one.
        /// </summary>
        public string NormalLoginImageSource
        {
            get
            {
                string imagepressed = ShowSwipeCard ? string.Empty : "-press";
                return "/SmartJobManager;component/UI/Images/Icons/SJM_icons_20x20_login-detail" + imagepressed + ".png";
            }
        }
        public string CardLoginImageSource
        {
            get
            {
                string imagepressed = !ShowSwipeCard ? string.Empty : "-press";
                return "/SmartJobManager;component/UI/Images/Icons/SJM_icons_20x20_login-by-card" + imagepressed + ".png";
            }
        }

        public Visibility ShowButtonsLoginTypeChange
        {
            get
            {
                // Counts the enabled login modes. For example, password plus card gives 2, so the
                // mode buttons show; PIN alone gives 1, so they collapse.
                int count = 0;

                if (UserPassVisible == Visibility.Visible)
                {
                    count++;
                }
                if (LoginByPinVisible == Visibility.Visible)
                {
                    count++;
                }
                if (LoginByCardVisible == Visibility.Visible)
                {
                    count++;
                }

                if (count < 2)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }
        public string LoginHint
        {
            get
            {
                // User-list mode overrides every flag combination. After that, the all-three case
                // is tested before the pairs, so PIN plus card alone reaches LoginHintPINCard.
                if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList)
                {
                    return resources.GetString("LoginHintUserList");
                }

                if (UniversalSettings.HasAuthenticationByUserAndPassword && UniversalSettings.HasAuthenticationByPin && UniversalSettings.HasAuthenticationByCard)
                {
                    return resources.GetString("LoginHintAll");
                }
                else if(UniversalSettings.HasAuthenticationByUserAndPassword && UniversalSettings.HasAuthenticationByPin )
                {
                    return resources.GetString("LoginHintUserPassPIN");
                }
                else if (UniversalSettings.HasAuthenticationByPin && UniversalSettings.HasAuthenticationByCard)
                {
                    return resources.GetString("LoginHintPINCard");
                }
                else if (UniversalSettings.HasAuthenticationByUserAndPassword && UniversalSettings.HasAuthenticationByCard)
                {
                    return resources.GetString("LoginHintUserPassCard");
                }
                else if (UniversalSettings.HasAuthenticationByUserAndPassword)
                {
                    return resources.GetString("LoginHintUserPassOnly");
                }
                else if (UniversalSettings.HasAuthenticationByPin)
                {
                    return resources.GetString("LoginHintPINOnly");
                }
                else if (UniversalSettings.HasAuthenticationByCard)
                {
                    return resources.GetString("LoginHintCardOnly");
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// The three mode setters ignore a repeated value and never clear each other. The
        /// Login*_Click handlers and ClosingAnimation_Completed set all three so that at most one
        /// stays true.
        /// </summary>
        public bool ShowPassword
        {
            get
            {
                return _showPassword;
            }
            set
            {
                if (_showPassword == value) return;
                _showPassword = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowPassword)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PasswordPlaceholderText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoginVisible)));
            }
        }
        public bool ShowPin
        {
            get
            {
                return _showPin;
            }
            set
            {
                if (_showPin == value) return;
                _showPin = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowPin)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PasswordPlaceholderText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoginVisible)));
            }
        }
        public bool ShowSwipeCard
        {
            get
            {
                return _showSwipeCard;
            }
            set
            {
                if (_showSwipeCard == value) return;
                _showSwipeCard = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSwipeCard)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NormalLoginImageSource)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardLoginImageSource)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoginVisible)));

                // Turning card mode on moves focus to the card field. This also happens when the
                // constructor or ClosingAnimation_Completed selects card mode.
                if (value)
                {
                    txtCardId.Focus();
                }

            }
        }
        public Visibility UserListVisible
        {
            get
            {
                bool visible = UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList;
                if (visible)
                {
                    // Reading this getter in user-list mode has a side effect: it turns the login
                    // button off while no user is selected, until UsersList_SelectionChanged
                    // turns it on again.
                    IsLoginEnabled = UsersList?.SelectedItem != null;
                }
                if (!visible)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility BorderVisible
        {
            get
            {
                // IsLoaded is false while bindings are first read, so the border starts Hidden.
                // LoginCredentialsWindowElement_ContentRendered re-raises BorderVisible once
                // rendering has happened.
                if (IsLoaded)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }
        private bool _isLoading;
        /// <summary>
        /// TryLogin sets this to true before the API call. Only the failure path and the next
        /// opening set it back to false, so after a successful login it stays true until the window
        /// is shown again.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoading)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoadingVisible)));
            }
        }
        public Visibility IsLoadingVisible
        {
            get
            {
                if (!IsLoading)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        private bool _isLoadingUsers;
        public bool IsLoadingUsers
        {
            get
            {
                return _isLoadingUsers;
            }
            set
            {
                _isLoadingUsers = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoadingUsers)));
            }
        }
        public bool IsMouseOverNotification
        {
            get
            {
                // Mirrors a static flag in WindowTools that the MouseEnter and MouseLeave handlers
                // below set. NotificationWindow_OnNotificationMouseOverChange re-raises it.
                return WindowTools.MouseOverNotifications;
            }
        }
        /// <summary>
        /// Starts at true. It is changed only by the user-list paths: the UserListVisible getter
        /// and UsersList_SelectionChanged.
        /// </summary>
        private bool _isLoginEnabled = true;
        public bool IsLoginEnabled
        {
            get
            {
                return _isLoginEnabled;
            }
            set
            {
                _isLoginEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoginEnabled)));
            }
        }
        public bool IsLoginVisible
        {
            get
            {
                // In card mode outside user-list mode the login button is not shown; there,
                // submission goes through txtCardId_KeyDown on Return.
                return (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList || ShowPassword || ShowPin);
            }
        }
        public bool IsRememberMeVisible
        {
            get
            {
                return UniversalSettings.RememberMeOption;
            }
        }
        /// <summary>
        /// The lambda reads ApiCallerAccessor.Caller only when the searcher invokes it, not when
        /// the field is initialised. The searcher is disposed in Dispose.
        /// </summary>
        private readonly ObjectListApiSearcher<UserBasicInfo> searcher = new ObjectListApiSearcher<UserBasicInfo>(() => ApiCallerAccessor.Caller.GetUsers);

        /// <summary>
        /// Gets the password from  Pin/PasswordPassword Field control.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string Password
        {
            get
            {
                // Reads and writes the PasswordBox directly, because PasswordBox.Password is not a
                // dependency property and cannot be bound. The private setter is used only to
                // clear the field.
                return PinPassField.Password;
            }
            private set
            {
                PinPassField.Password = value;
            }
        }
        public bool PasswordIsEmpty
        {
            get
            {
                // Guards reads made before InitializeComponent has assigned PinPassField.
                // PinPassField_LostFocus and ClosingAnimation_Completed raise change notifications
                // for this property.
                if (PinPassField == null)
                {
                    return true;
                }
                return PinPassField.Password.Length == 0;
            }
        }

        /// <summary>
        /// A plain auto-property; every writer raises PropertyChanged for CardId by hand after
        /// changing it.
        /// </summary>
        public string CardId { get; set; }
        private string _userSearch;

        public string UserSearch
        {
            get
            {
                return _userSearch;
            }
            set
            {
                _userSearch = value;
                // A search runs only when connected and in user-list mode. Its results arrive
                // asynchronously in Searcher_SearchResultsRetrieved. Clearing this property in
                // ClosingAnimation_Completed also starts a search.
                if (SessionManager.IsConnected && UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList)
                {
                    searcher.Search(value, SearchMode.Contains, SearchProperty.CodeOrName);
                }
            }
        }

        private List<UserBasicInfo> _users;
        public List<UserBasicInfo> Users
        {
            get
            {
                // Returns a new empty list while none has been set, so bindings never see null.
                // Items added to that list are not kept.
                if (_users == null) return new List<UserBasicInfo>();
                return _users;
            }
            private set
            {
                _users = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Users)));
            }
        }
        public TimeSpan LoginTime
        {
            get
            {
                // Zero whenever remember-me is off. Otherwise TimeBox must have a
                // TimespanComboBoxItem selected, or the cast result is null and reading Time
                // throws.
                if (!IsRememberMeVisible)
                {
                    return TimeSpan.Zero;
                }
                return (TimeBox.SelectedItem as TimespanComboBoxItem).Time;
            }
        }

        /// <summary>
        /// Becomes false at the start of opening but true only when the closing animation finishes,
        /// not when closing starts.
        /// </summary>
        public bool IsClosed { get; private set; }
        #endregion

        public ServerInfoModel CurrentServerInfo
        {
            get
            {
                return SessionManager.CurrentServerInfo;
            }
        }

        public LoginCredentialsWindow()
        {
            // These static events are subscribed before InitializeComponent. The Banner event is
            // wired after it, because Banner is created by InitializeComponent.
            WindowTools.OnNotificationMouseOverChange += NotificationWindow_OnNotificationMouseOverChange;
            SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;
            JobManager.JobsListChanged += JobManager_JobsListChanged;
            ServerInfoModel.ImageChanged += ServerInfo_ImageChanged;

            searcher.SearchResultsRetrieved += Searcher_SearchResultsRetrieved;
            searcher.SearchStarted += Searcher_SearchStarted;

            InitializeComponent();
            Banner.CloseButtonClicked += TitleBar_CloseButtonClicked;
            WindowTools.AlignToBottomRight(this);

            // Picks the first enabled mode in the order password, PIN, card. If none is enabled,
            // no mode flag is set.
            if (UserPassVisible == Visibility.Visible)
            {
                LoginByPassword_Click(this, new RoutedEventArgs());
            }
            else
            {
                if (LoginByPinVisible == Visibility.Visible)
                {
                    LoginByPin_Click(this, new RoutedEventArgs());
                }
                else
                {
                    if (LoginByCardVisible == Visibility.Visible)
                    {
                        LoginByCard_Click(this, new RoutedEventArgs());
                    }
                }
            }
            Show();
        }

        /// <summary>
        /// Runs on every activation. Card mode focuses the card field; every other mode focuses
        /// PinPassField.
        /// </summary>
        private async void LoginCredentialsWindow_Activated(object sender, EventArgs e)
        {
            if (ShowSwipeCard)
            {
                txtCardId.Focus();
            }
            else
            {
                PinPassField.Focus();
            }

            // remember me 
            if (UniversalSettings.HasUserAuthenticationInfo && UniversalSettings.RememberMeOption && UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
            {
                // Selects the ninth TimeBox entry so that LoginTime reads that entry's span. The
                // automatic TryLogin then uses the stored credentials, and it repeats on each
                // activation while they remain stored.
                TimeBox.SelectedIndex = 8;
                await TryLogin();
            }
        }

        private void ServerInfo_ImageChanged(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentServerInfo)));
        }
        private void JobManager_JobsListChanged(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(JobCountText)));
        }

        private void Searcher_SearchStarted(object sender, EventArgs e)
        {
            // Raised by the searcher when a query starts; focus is cleared on the dispatcher
            // thread so the controls can be touched.
            IsLoadingUsers = true;
            Dispatcher.Invoke(() =>
            {
                Keyboard.ClearFocus();
            });
        }

        private void Searcher_SearchResultsRetrieved(object sender, List<UserBasicInfo> e)
        {
            Users = e;
            IsLoadingUsers = false;
            // Blocks the thread raising the event for 100 ms. Focus is then queued at ContextIdle,
            // which Dispatcher.Invoke waits for, so it runs after pending layout and input work.
            Task.Delay(100).Wait();
            Dispatcher.Invoke(() =>
            {
                SearchBox.Focus();
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            // A lost connection closes the window only if it is currently showing, which avoids
            // restarting the closing animation.
            if (!e && Showing)
            {
                Showing = false;
            }
        }

        private void TitleBar_CloseButtonClicked(object sender, EventArgs e)
        {
            Showing = false;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            await TryLogin();
        }

        private async Task TryLogin()
        {
            // Stored remember-me data takes precedence: when it exists, none of the typed input
            // below is read.
            AuthInfo authUser = UniversalSettings.HasUserAuthenticationInfo ? UniversalSettings.UserAuthenticationInfo : new AuthInfo();

            if (!UniversalSettings.HasUserAuthenticationInfo)
            {
                if (ShowSwipeCard)
                {
                    authUser.Card = CardId;
                }
                else
                {
                    // With PIN enabled, an empty Username means a PIN login. For example, with PIN
                    // and password both enabled, an empty Username sends Password as Pin, while
                    // "x" sends User "x" with Pwd. If no branch applies, AuthInfo stays empty.
                    if (UniversalSettings.HasAuthenticationByPin && string.IsNullOrEmpty(Username))
                    {
                        authUser.Pin = Password;
                    }
                    else
                    {
                        if (UniversalSettings.HasAuthenticationByUserAndPassword)
                        {
                            authUser.User = Username;
                            authUser.Pwd = Password;
                        }
                    }
                }
            }

            IsLoading = true;
            Dispatcher.Invoke(() =>
            {
                Keyboard.ClearFocus();
            });

            User currentUser = null;
            try
            {
                // User-list mode does not validate a password. It fetches the user by name, taken
                // from stored data when remember-me applies or else from the selected item, which
                // must not be null.
                if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList)
                {
                    string username = UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo ? authUser.User : (UsersList.SelectedItem as UserBasicInfo).Username;
                    currentUser = await ApiCallerAccessor.Caller.GetUser(username, true);
                    authUser.User = currentUser.Username;
                }
                else
                {
                    try
                    {
                        // Any exception from validation is turned into a SmartJobManagerException
                        // below. With remember-me on, the stored info is reset first, so a failed
                        // stored login is not reused.
                        currentUser = await ApiCallerAccessor.Caller.ValidateUser(authUser);
                    }
                    catch (Exception)
                    {
                        // If no current user found and remember me enabled => delete current userinfo.
                        if (UniversalSettings.RememberMeOption && UniversalSettings.HasUserAuthenticationInfo)
                        {
                            UniversalSettings.ResetUserAuthInfoSettings();
                        }

                        throw new SmartJobManagerException("Login Failed");
                    }
                }
            }
            catch (Exception exc)
            {
                // The failure path clears the loading state, gives feedback that depends on the
                // login type, and returns with the window still open and no session created.
                log.Warn(exc);
                IsLoading = false;
                if (authUser.Type == LoginInfoType.Card)
                {
                    // Clears the card id and tells bindings it changed, so the next card entry
                    // starts from an empty field.
                    CardId = string.Empty; // wne remember me enabled and card chosen
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardId)));
                    var animation = FindResource("FadeOutTextInvalidCardStoryboard") as Storyboard;
                    animation.Begin();
                    txtCardId.Focus();
                }
                else
                {
                    // Blocks for 100 ms, then refocuses PinPassField at ContextIdle so the focus
                    // change runs after the layout triggered by IsLoading = false.
                    Task.Delay(100).Wait();
                    Dispatcher.Invoke(() =>
                    {
                        PinPassField.Focus();
                    }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    var animation = FindResource("FadeOutTextStoryboard") as Storyboard;
                    animation.Begin();
                }
                return;
            }

            // Stores credentials only when remember-me is on, nothing is stored yet, and LoginTime
            // is exactly zero. TimeSpan.Compare returns 0 only for equal spans.
            if (UniversalSettings.RememberMeOption && !UniversalSettings.HasUserAuthenticationInfo && TimeSpan.Compare(LoginTime, TimeSpan.Zero) == 0)
            {
                UniversalSettingsExtensions.StoreUserWindowsRegisterSettings(authUser);
            }

            // The session uses the same LoginTime read above. Setting Showing to false afterwards
            // starts the slide-out.
            SessionManager.CreateUserSession(currentUser, LoginTime);

            Showing = false;
        }

        private void LoginByPassword_Click(object sender, RoutedEventArgs e)
        {
            // Returning early keeps the typed input when the button of the active mode is clicked
            // again. A real mode switch clears all inputs.
            if (ShowPassword)
            {
                return; //already active
            }

            ShowPassword = true;
            ShowPin = false;
            ShowSwipeCard = false;
            Username = string.Empty;
            Password = string.Empty;
            CardId = string.Empty;
            // Username and CardId are auto-properties, so bindings learn of the reset only through
            // these manual notifications. Password goes straight to the control and needs none.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Username)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardId)));

            txtUsername.Focus();
        }
        /// <summary>
        /// Same sequence as LoginByPassword_Click, but it activates PIN mode and focuses
        /// PinPassField.
        /// </summary>
        private void LoginByPin_Click(object sender, RoutedEventArgs e)
        {
            if (ShowPin)
            {
                return; //already active
            }

            ShowPassword = false;
            ShowPin = true;
            ShowSwipeCard = false;
            Username = string.Empty;
            Password = string.Empty;
            CardId = string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Username)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardId)));

            PinPassField.Focus();
        }
        /// <summary>
        /// Same sequence for card mode. Setting ShowSwipeCard also focuses txtCardId, so the final
        /// Focus call repeats it.
        /// </summary>
        private void LoginByCard_Click(object sender, RoutedEventArgs e)
        {

            if (ShowSwipeCard)
            {
                return; //already active
            }

            ShowPassword = false;
            ShowPin = false;
            ShowSwipeCard = true;
            Username = string.Empty;
            Password = string.Empty;
            CardId = string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Username)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardId)));

            txtCardId.Focus();
        }

        public async Task LoadUsers()
        {
            // Loads an initial user list directly from the API, outside the searcher, and shows
            // the loading indicator while the call is awaited.
            IsLoadingUsers = true;
            Users = await ApiCallerAccessor.Caller.GetUsers(15, null, SearchMode.Contains, SearchProperty.Code);
            IsLoadingUsers = false;
        }

        private void LoginCredentialsWindowElement_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes this window's handler from the static WindowTools event.
            WindowTools.OnNotificationMouseOverChange -= NotificationWindow_OnNotificationMouseOverChange;
        }

        //border
        private void LoginCredentialsWindowElement_ContentRendered(object sender, EventArgs e)
        {
            // Uses a string literal rather than nameof; it must stay equal to the BorderVisible
            // property name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BorderVisible"));
        }

        private void OpeningAnimation_Completed(object sender, EventArgs e)
        {
            // If focus is set on a control, the textbox will not show the placeholder text correctly
            Keyboard.ClearFocus();
            Task.Delay(100).Wait();
            // Remove focus from the textbox and set it on the window so the placeholder text can be seen.
            Dispatcher.Invoke(() =>
            {
                Focus();
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);

        }
        /// <summary>
        /// Passed as the completion callback of the slide-out margin animation in the Showing
        /// setter, so it runs only after closing has visually finished.
        /// </summary>
        private void ClosingAnimation_Completed()
        {
            // Hide Window.
            Visibility = Visibility.Hidden;
            IsClosed = true;

            // Clear model
            Password = string.Empty;
            Username = string.Empty;
            CardId = string.Empty;
            UserSearch = string.Empty;
            // After closing, card mode is preselected only when card is enabled and neither PIN
            // nor password is. Setting it true also focuses txtCardId. Otherwise a PIN or password
            // mode stays, or password (else PIN) mode is taken again.
            ShowSwipeCard = LoginByCardVisible == Visibility.Visible && PinOrPassVisible == Visibility.Collapsed;
            // Example: card and PIN are enabled and card mode was active. PinOrPassVisible is
            // Visible, so ShowSwipeCard becomes false; ShowPin is false, so ShowPassword becomes
            // false because UserPassVisible is Collapsed, and ShowPin becomes true.
            if (!ShowSwipeCard && !ShowPin)
            {
                ShowPassword = UserPassVisible == Visibility.Visible;
                ShowPin = !ShowPassword && LoginByPinVisible == Visibility.Visible;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Username)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardId)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserSearch)));
            // PasswordIsEmpty reads the control, which was cleared above, so it must be re-raised
            // for the placeholder to show again.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PasswordIsEmpty)));
        }

        private void NotificationWindow_OnNotificationMouseOverChange(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMouseOverNotification)));
        }

        private void LoginCredentialsWindowElement_MouseEnter(object sender, MouseEventArgs e)
        {
            // Sets the shared static flag that IsMouseOverNotification reports.
            WindowTools.MouseOverNotifications = true;
        }

        private void LoginCredentialsWindowElement_MouseLeave(object sender, MouseEventArgs e)
        {
            WindowTools.MouseOverNotifications = false;
        }

        private void UsersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The button is enabled only when the change added an item. Clearing the selection, as
            // the Showing setter does with SelectedIndex = -1, disables it.
            IsLoginEnabled = e.AddedItems.Count > 0;
        }

        private void PinPassField_LostFocus(object sender, RoutedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PasswordIsEmpty)));
        }
        private async void txtCardId_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return submits the card login; other keys fall through to the text box as normal
            // input.
            if (e.Key == Key.Return)
            {
                await TryLogin();
            }
        }

        private void Banner_MinimizeButtonClicked(object sender, EventArgs e)
        {
            // Lowers the border by raising its top margin: 475 in user-list mode and 315
            // otherwise. The PIN branch sets the same 315 as the default.
            Thickness target = new Thickness(0, 315, 0, 0);
            if (UserListVisible == Visibility.Visible)
            {
                target = new Thickness(0, 475, 0, 0);
            }
            else if (PinVisible == Visibility.Visible)
            {
                target = new Thickness(0, 315, 0, 0);
            }
            WindowTools.AnimateMargin(WindowBorder, target, new PowerEase() { EasingMode = EasingMode.EaseIn });
        }

        private void Banner_MaximizeButtonClicked(object sender, EventArgs e)
        {
            // Restores the zero margin, easing out, so the border returns to its normal position.
            WindowTools.AnimateMargin(WindowBorder, new Thickness(0, 0, 0, 0), new PowerEase() { EasingMode = EasingMode.EaseOut });
        }

        public void Dispose()
        {
            // Releases only the searcher; the window itself is not closed here.
            searcher?.Dispose();
        }
    }
}
