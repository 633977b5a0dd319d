/*
 * A WPF notification window that shows the current print job and lets the user pick a payment
 * account and/or a project before printing or deleting that job or all jobs. The constructor
 * subscribes to session, job manager, searcher and mouse-over events, restores search settings
 * from the session and, when the server enables projects, loads projects synchronously. Bindable
 * setters raise notifications for themselves and for the computed properties that depend on them,
 * which decide whether the account or the project screen is shown and which buttons are enabled.
 * Print and Delete go through ExecuteAction, which runs JobManager calls on the thread pool.
 * Setting Showing to false animates the border away and then closes the window; the Unloaded
 * handler detaches the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using log4net;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.UI.Controls;
using static FennoNo.SmartJobManager.Library.Constants;

namespace FennoNo.SmartJobManager.Windows.UI
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : PropertyChangedWindow, IDisposable
    {
        #region Attributes

        private readonly ILog _log;
        /// <summary>
        /// Runs project searches whenever the search text, mode or property changes; results come
        /// back through SearchResultsRetrieved and replace Projects.
        /// </summary>
        private readonly ObjectListApiSearcher<Project> _searcher;

        private bool _showing;
        private bool _isLoading;
        private bool _applyToAll = false;

        private List<Project> _projects;
        private List<AccountViewModel> _accounts;
        private Project _selectedProject;
        private AccountViewModel _selectedAccount;
        private bool _isLoadingProjects;
        private string _projectSearch;
        private SearchMode _selectedSearchMode;
        private SearchProperty _selectedSearchProperty;
        private bool _areOptionsVisible;
        /// <summary>
        /// True shows the account selection screen, false shows the project selection screen;
        /// several button visibility properties are derived from it.
        /// </summary>
        private bool _isAccountSelectionScreenActive;

        /// <summary>
        /// The job currently shown; JobManager_CurrentJobUpdated replaces it and moves the
        /// JobCompleted and JobReseted handlers to the new instance.
        /// </summary>
        private Job _job;
        #endregion

        #region Constructors

        public NotificationWindow(Job job)
        {
            _log = LogManager.GetLogger(typeof(NotificationWindow));

            // The lambda is evaluated on each search, so it picks up whatever
            // ApiCallerAccessor.Caller holds at that time. The searcher must exist before the
            // search setters below run, because each of them calls _searcher.Search.
            _searcher = new ObjectListApiSearcher<Project>(() => ApiCallerAccessor.Caller.GetProjects);
            _searcher.SearchResultsRetrieved += Searcher_SearchResultsRetrieved;
            _searcher.SearchStarted += Searcher_SearchStarted;

            WindowTools.OnNotificationMouseOverChange += NotificationWindow_OnNotificationMouseOverChange;

            SessionManager.SessionChanged += SessionManager_SessionChanged;
            SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;
            // Subscribes to the session that is current now; the Unloaded handler unsubscribes
            // from whichever session is current then, and skips this if it is null.
            SessionManager.CurrentSession.SessionEnded += CloseNotificationWindow;

            if (SessionManager.CurrentServerInfo.Projects.Enabled)
            {
                // Each of these setters, when the value differs from the field, writes the value
                // back to the session and starts a search with the mode and property assigned so
                // far. So up to three searches can start here, one after each change.
                ProjectSearch = SessionManager.CurrentSession.ProjectSearch;
                SelectedSearchMode = SessionManager.CurrentSession.SearchMode;
                SelectedSearchProperty = SessionManager.CurrentSession.SearchProperty;
                AreOptionsVisible = SessionManager.CurrentSession.AreOptionsVisible;

                // Blocks the constructor, which runs on the UI thread, until GetProjects(15)
                // finishes. Any exception from the call is rethrown here and aborts construction.
                Task.Run(async () => Projects = await ApiCallerAccessor.Caller.GetProjects(15)).GetAwaiter().GetResult();
            }

            _job = job;
            _job.JobCompleted += CloseNotificationWindow;
            _job.JobReseted += ShowedJob_JobReseted;

            JobManager.CurrentJobUpdated += JobManager_CurrentJobUpdated;

            //Accounts should be set to show the count text and to select the show the account list if the user has more than one account
            AccountConvertor c = new AccountConvertor();
            // Accounts must be assigned before NeedAccountSelection is read, since that property
            // inspects the list. For example, a single account with IsLimitReached gives true and
            // opens the account screen. A single account under its limit gives false.
            Accounts = SessionManager.CurrentSession.User.Accounts.Select(c.ConvertAccount).ToList();
            IsAccountSelectionScreenActive = NeedAccountSelection;

            // A lone account under its limit is preselected. This makes IsForwardEnabled true, and
            // GetAccountReference can also use it without a selection.
            if (Accounts.Count == 1 && !Accounts[0].IsLimitReached)
            {
                SelectedAccount = Accounts.Single();
            }

            // Runs after the bindable properties are set, so the bindings read their initial
            // values. txtSearchProject and Arrow exist only after this call.
            InitializeComponent();

            if (SessionManager.CurrentServerInfo.Projects.Enabled)
            {
                // int.MaxValue moves the caret to the end of the restored search text.
                txtSearchProject.CaretIndex = int.MaxValue;
                // The arrow points down (0°) when options are visible and right (-90°) when they
                // are hidden, matching OptionsSign.
                Arrow.LayoutTransform = new RotateTransform(AreOptionsVisible ? 0 : -90, 0.5, 0.5);
            }

            // Positions the window in the bottom-right corner via WindowTools.
            WindowTools.AlignToBottomRight(this);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set to true only in AnimateClosing's completion callback, right after Close().
        /// </summary>
        public bool IsClosed { get; private set; }

        /// <summary>
        /// List of all available projects
        /// </summary>
        public List<Project> Projects
        {
            get { return _projects; }
            set
            {
                // Reference comparison only: assigning a new list instance always raises the
                // notification, even if it holds the same projects.
                if (value == _projects)
                {
                    return;
                }

                _projects = value;
                NotifyOfPropertyChange(() => Projects);
            }
        }

        public List<AccountViewModel> Accounts
        {
            get { return _accounts; }
            set
            {
                if (value == _accounts)
                {
                    return;
                }

                _accounts = value;
                NotifyOfPropertyChange(() => Accounts);
            }
        }

        /// <summary>
        /// The selected project
        /// </summary>
        public Project SelectedProject
        {
            get { return _selectedProject; }
            set
            {
                if (value == _selectedProject)
                {
                    return;
                }

                _selectedProject = value;
                // Notifies IsPrintEnabled too, because on the project screen it depends on whether
                // a project is selected.
                NotifyOfPropertyChange(() => SelectedProject);
                NotifyOfPropertyChange(() => IsPrintEnabled);
            }
        }

        public AccountViewModel SelectedAccount
        {
            get { return _selectedAccount; }
            set
            {
                if (value == _selectedAccount)
                {
                    return;
                }

                _selectedAccount = value;
                // The other three notified properties all read SelectedAccount, so bound controls
                // refresh with it.
                NotifyOfPropertyChange(() => SelectedAccount);
                NotifyOfPropertyChange(() => IsPrintEnabled);
                NotifyOfPropertyChange(() => IsForwardEnabled);
                NotifyOfPropertyChange(() => SelectedAccountDetails);
            }
        }

        /// <summary>
        /// Whether the notification window is visible or not.
        /// </summary>
        public bool Showing
        {
            get { return _showing; }
            set
            {
                if (value == _showing)
                {
                    return;
                }

                _showing = value;
                NotifyOfPropertyChange(() => Showing);

                // Only the change to false does anything beyond notifying. It runs the closing
                // animation, which ends by closing the window. The change to true comes from
                // ContentRendered.
                if (!value)
                {
                    // Window animation has to be started from the dispatcher
                    Dispatcher.Invoke(AnimateClosing);
                }
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (value == _isLoading)
                {
                    return;
                }

                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
                // IsLoadingVisible maps IsLoading to Visible or Collapsed, so it has to be
                // refreshed as well.
                NotifyOfPropertyChange(() => IsLoadingVisible);
            }
        }

        /// <summary>
        /// Whether an action from the window should be performed for all available jobs 
        /// </summary>
        public bool ApplyToAll
        {
            get { return _applyToAll; }
            set
            {
                if (value == _applyToAll)
                {
                    return;
                }

                _applyToAll = value;
                NotifyOfPropertyChange(() => ApplyToAll);
            }
        }

        /// <summary>
        /// Whether the Projects list is being loaded
        /// </summary>
        public bool IsLoadingProjects
        {
            get { return _isLoadingProjects; }
            set
            {
                if (value == _isLoadingProjects)
                {
                    return;
                }

                _isLoadingProjects = value;
                NotifyOfPropertyChange(() => IsLoadingProjects);
            }
        }

        /// <summary>
        /// The text to search projects with
        /// </summary>
        public string ProjectSearch
        {
            get { return _projectSearch; }
            set
            {
                if (value == _projectSearch)
                {
                    return;
                }

                _projectSearch = value;
                NotifyOfPropertyChange(() => ProjectSearch);
                // Writes the text back to the session so the next window restores it, then
                // searches with the current mode and property.
                SessionManager.CurrentSession.ProjectSearch = ProjectSearch;

                _searcher.Search(value, SelectedSearchMode, SelectedSearchProperty);
            }
        }

        /// <summary>
        /// The method to use when searching projects
        /// </summary>
        public SearchMode SelectedSearchMode
        {
            get { return _selectedSearchMode; }
            set
            {
                if (value == _selectedSearchMode)
                {
                    return;
                }

                _selectedSearchMode = value;
                NotifyOfPropertyChange(() => SelectedSearchMode);
                // Stores the mode in the session and repeats the search with the current text
                // under the new mode.
                SessionManager.CurrentSession.SearchMode = SelectedSearchMode;

                _searcher.Search(ProjectSearch, SelectedSearchMode, SelectedSearchProperty);
            }
        }

        /// <summary>
        /// The property to search projects with
        /// </summary>
        public SearchProperty SelectedSearchProperty
        {
            get { return _selectedSearchProperty; }
            set
            {
                if (value == _selectedSearchProperty)
                {
                    return;
                }

                _selectedSearchProperty = value;
                NotifyOfPropertyChange(() => SelectedSearchProperty);
                // Stores the property in the session and repeats the search with the current text
                // against the new property.
                SessionManager.CurrentSession.SearchProperty = SelectedSearchProperty;

                _searcher.Search(ProjectSearch, SelectedSearchMode, SelectedSearchProperty);
            }
        }

        public bool AreOptionsVisible
        {
            get { return _areOptionsVisible; }
            set
            {
                if (value == _areOptionsVisible)
                {
                    return;
                }

                _areOptionsVisible = value;
                NotifyOfPropertyChange(() => AreOptionsVisible);
                // OptionsSign is derived from AreOptionsVisible; the value is also saved to the
                // session for later windows.
                NotifyOfPropertyChange(() => OptionsSign);
                SessionManager.CurrentSession.AreOptionsVisible = AreOptionsVisible;
            }
        }

        public bool IsAccountSelectionScreenActive
        {
            get { return _isAccountSelectionScreenActive; }
            set
            {
                if (value == _isAccountSelectionScreenActive)
                {
                    return;
                }

                _isAccountSelectionScreenActive = value;
                // Every derived property that reads this flag is notified, so the banner subtitle
                // and the print, forward and back buttons switch with the screen.
                NotifyOfPropertyChange(() => IsAccountSelectionScreenActive);
                NotifyOfPropertyChange(() => IsPrintEnabled);
                NotifyOfPropertyChange(() => IsPrintVisible);
                NotifyOfPropertyChange(() => IsForwardVisible);
                NotifyOfPropertyChange(() => IsBackVisible);
                NotifyOfPropertyChange(() => BannerSubtitleText);
            }
        }

        /// <summary>
        /// Whether the cursor is over the notification window
        /// </summary>
        public bool IsMouseOverNotification => WindowTools.MouseOverNotifications;

        /// <summary>
        /// The text showing how many print jobs there are
        /// </summary>
        public string JobCountText => string.Format(Windows.Properties.Resources.Jobs, JobManager.JobCount);

        /// <summary>
        /// The name of the showed job
        /// </summary>
        public string ShowedJobName => _job.Name;

        /// <summary>
        /// Displays job details - page count, color type and paper size
        /// </summary>
        public string ShowedJobDetails =>
            $"{Properties.Resources.Pages} {_job.PageCount}, " +
            $"{(_job.ColorCount > 0 ? Properties.Resources.Color : Properties.Resources.BlackAndWhite)}" +
            $"{(_job.PaperFormat != SessionManager.LanguageController.GetTranslation("UnknownPaperTypeText") ? ", " + _job.PaperFormat : string.Empty)}" +
            $"{(_job.Duplex == true ? ", " + Properties.Resources.Duplex : string.Empty)}" +
            $"{(_job.ShowPrice ? ", " + _job.Price : string.Empty)}";

        /// <summary>
        /// Builds "Pages N, Color|BlackAndWhite[, paper][, Duplex][, price]" from the combined job
        /// info. Paper is left out when Paper is -1 or its format equals the translated
        /// unknown-paper text. Example: PageCount 4, ColorCount 0, Duplex true, ShowPrice false
        /// gives "&lt;Pages&gt; 4, &lt;BlackAndWhite&gt;, &lt;Duplex&gt;", where each bracketed
        /// item is a resource string.
        /// </summary>
        public string MultipleJobsDetails =>
            $"{Properties.Resources.Pages} {MultipleJobs.PageCount}, " +
            $"{(MultipleJobs.ColorCount > 0 ? Properties.Resources.Color : Properties.Resources.BlackAndWhite)}" +
            $"{(MultipleJobs.Paper != -1 && MultipleJobs.PaperFormat != SessionManager.LanguageController.GetTranslation("UnknownPaperTypeText") ? ", " + MultipleJobs.PaperFormat : string.Empty)}" +
            $"{(MultipleJobs.Duplex == true ? ", " + Properties.Resources.Duplex : string.Empty)}" +
            $"{(MultipleJobs.ShowPrice ? ", " + MultipleJobs.Price : string.Empty)}";

        /// <summary>
        /// The account details shown in account selection screen
        /// </summary>
        public string SelectedAccountDetails => 
            SelectedAccount != null ? Properties.Resources.Account + " " + SelectedAccount.Name + " " + SelectedAccount.Balance : string.Empty;

        /// <summary>
        /// Branding comes from the statically imported Constants.
        /// </summary>
        public string WindowTitle => Branding + " Jobs";

        /// <summary>
        /// Pack URI to an icon file named after Branding in the application's resources.
        /// </summary>
        public string WindowIcon => $"/SmartJobManager;component/UI/Images/AppIcons/{Branding}.ico";

        /// <summary>
        /// Whether the loading is visible or not.
        /// </summary>
        public Visibility IsLoadingVisible => IsLoading ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The "all jobs" option is shown only when more than one job exists; JobsListChanged
        /// refreshes it.
        /// </summary>
        public bool IsApplyToAllVisible => JobManager.JobCount > 1;

        /// <summary>
        /// Uses ActualHeight at the moment it is read, so the border starts offset by the window's
        /// full height.
        /// </summary>
        public Thickness BorderMargin => new Thickness(0, ActualHeight, 0, 0);

        /// <summary>
        /// Hidden until the window is loaded; ContentRendered notifies this property so the border
        /// appears.
        /// </summary>
        public Visibility BorderVisible => IsLoaded ? Visibility.Visible : Visibility.Hidden;

        /// <summary>
        /// Down triangle when the options are expanded, right-pointing triangle when collapsed.
        /// </summary>
        public string OptionsSign => AreOptionsVisible ? "▼" : "►";

        public Job MultipleJobs => JobManager.MultipleJobsInfo;

        /// <summary>
        /// The checks run in priority order. An empty project list, with projects enabled, disables
        /// printing outright. If no selection is needed, printing is enabled. Otherwise the active
        /// screen decides: the account screen needs SelectedAccount, the project screen needs
        /// SelectedProject.
        /// </summary>
        public bool IsPrintEnabled
        {
            get
            {
                if (IsProjectsWarningVisible)
                {
                    return false;
                }

                if (!NeedAccountOrProjectSelection)
                {
                    return true;
                }

                if (IsAccountSelectionScreenActive)
                {
                    return SelectedAccount != null;
                }

                return SelectedProject != null;
            }
        }

        /// <summary>
        /// Forward leads from the account screen to the project screen, so it needs an account
        /// first.
        /// </summary>
        public bool IsForwardEnabled => SelectedAccount != null;

        /// <summary>
        /// Example: two accounts and three projects on the account screen make IsForwardVisible
        /// true, so Print is hidden and Forward is shown. If only accounts need selecting, Forward
        /// is hidden and Print shows on the account screen.
        /// </summary>
        public bool IsPrintVisible => !IsAccountSelectionScreenActive || !IsForwardVisible;

        /// <summary>
        /// Forward appears only when both selections are needed and the account screen is active.
        /// </summary>
        public bool IsForwardVisible => NeedAccountAndProjectSelection && IsAccountSelectionScreenActive;

        /// <summary>
        /// Back returns from the project screen to the account screen, and only when both
        /// selections are needed.
        /// </summary>
        public bool IsBackVisible => NeedAccountAndProjectSelection && !IsAccountSelectionScreenActive;

        /// <summary>
        /// Warns when projects are enabled and the loaded list is empty. A null list, such as
        /// before any load, shows no warning.
        /// </summary>
        public bool IsProjectsWarningVisible => SessionManager.CurrentServerInfo.Projects.Enabled && Projects != null && Projects.Count == 0;

        /// <summary>
        /// Whether there are enough accounts available in the FennoNo server to show the accounts selection
        /// </summary>
        public bool NeedAccountSelection =>
            _job.PaymentAccount == null &&
            Accounts != null &&
            ((Accounts.Count == 1 && Accounts[0].IsLimitReached) || Accounts.Count > 1);

        /// <summary>
        /// Whether there are enough projects available in the FennoNo server to show the projects selection
        /// </summary>
        public bool NeedProjectSelection => SessionManager.CurrentServerInfo.Projects.Enabled && Projects != null && Projects.Count > 1;

        /// <summary>
        /// Either condition means a selection screen is shown; this also decides the minimized
        /// offset in Banner_MinimizeButtonClicked.
        /// </summary>
        public bool NeedAccountOrProjectSelection => NeedAccountSelection || NeedProjectSelection;

        /// <summary>
        /// Both conditions mean the two-step flow, with Forward and Back moving between the
        /// screens.
        /// </summary>
        public bool NeedAccountAndProjectSelection => NeedAccountSelection && NeedProjectSelection;
        /// <summary>
        /// Empty when no selection is needed; otherwise it names the active screen: project when
        /// the account screen is inactive, account when it is active.
        /// </summary>
        public string BannerSubtitleText
        {
            get
            {
                if (!NeedAccountOrProjectSelection)
                {
                    return string.Empty;
                }

                return !IsAccountSelectionScreenActive ? Properties.Resources.SelectProject : Windows.Properties.Resources.SelectAccount;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Update the jobs count
        /// </summary>
        private void SessionManager_SessionChanged(object sender, EventArgs e)
        {
            // JobCountText reads JobManager.JobCount, so a session change refreshes the displayed
            // count.
            NotifyOfPropertyChange(() => JobCountText);
        }

        /// <summary>
        /// Closes the notification window if the connection has been lost
        /// </summary>
        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            // Only a change to disconnected acts. Showing's setter marshals the closing animation
            // onto the dispatcher, so this works from any thread.
            if (e == false)
            {
                Showing = false;
            }
        }

        /// <summary>
        /// Closes the notification window if the session has ended
        /// </summary>
        private void CloseNotificationWindow(object sender, EventArgs e)
        {
            // While a question is displayed, completion or session end does not close the window.
            if (QuestionManager.IsQuestionDisplayed)
            {
                return;
            }

            // Shows the loading indicator during the closing animation that Showing = false
            // starts.
            IsLoading = true;
            Showing = false;
        }

        /// <summary>
        /// When searching started, set searching ui semaphore to locked
        /// </summary>
        private void Searcher_SearchStarted(object sender, EventArgs e)
        {
            // Marks the project list as loading; clearing focus goes through the dispatcher
            // because this event may be raised off the UI thread.
            IsLoadingProjects = true;
            Dispatcher.Invoke(() => { Keyboard.ClearFocus(); });
        }

        private void Searcher_SearchResultsRetrieved(object sender, List<Project> e)
        {
            // Assigning the list replaces ProjectsList's items through the Projects binding.
            Projects = e;
            IsLoadingProjects = false;
            // Blocks the calling thread for 100 ms before focus is handed back to the search box.
            Task.Delay(100).Wait();
            // ContextIdle priority runs the focus call after pending layout and render work, so
            // the rebuilt list does not steal focus afterwards.
            Dispatcher.Invoke(() =>
            {
                txtSearchProject.Focus();
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Stops the loading when the job has been reseted
        /// </summary>
        private void ShowedJob_JobReseted(object sender, EventArgs e)
        {
            // A reset ends the loading state that CloseNotificationWindow set.
            IsLoading = false;
        }

        /// <summary>
        /// Shows information about the new job
        /// </summary>
        private void JobManager_CurrentJobUpdated(object sender, Job e)
        {
            // The previous job's handlers are removed, so its completion no longer closes the
            // window that shows the new job.
            _job.JobCompleted -= CloseNotificationWindow;
            _job.JobReseted -= ShowedJob_JobReseted;
            // The new job gets the same two handlers, so its completion or reset acts on this
            // window.
            _job = e;
            _job.JobCompleted += CloseNotificationWindow;
            _job.JobReseted += ShowedJob_JobReseted;

            NotifyOfPropertyChange(() => _job);
            // The name and details read _job directly, so they must be notified after the swap.
            NotifyOfPropertyChange(() => ShowedJobDetails);
            NotifyOfPropertyChange(() => ShowedJobName);
        }

        /// <summary>
        /// Shows the "All jobs" button when it should be shown.
        /// </summary>
        private void JobManager_JobsListChanged(object sender, EventArgs e)
        {
            // Each of these reads JobManager state that changes when jobs are added or removed.
            NotifyOfPropertyChange(() => IsApplyToAllVisible);
            NotifyOfPropertyChange(() => JobCountText);
            NotifyOfPropertyChange(() => MultipleJobs);

            // MultipleJobsDetails is built from MultipleJobs, so it is refreshed after it.
            NotifyOfPropertyChange(() => MultipleJobsDetails);
        }

        private void NotificationWindow_OnNotificationMouseOverChange(object sender, EventArgs e)
        {
            // IsMouseOverNotification reads WindowTools.MouseOverNotifications, which is shared
            // across notification windows.
            NotifyOfPropertyChange(() => IsMouseOverNotification);
        }

        private void NotificationWindowElement_ContentRendered(object sender, EventArgs e)
        {
            // IsLoaded is true by the time content is rendered, so the border becomes visible;
            // then Showing is set to true.
            NotifyOfPropertyChange(() => BorderVisible);
            Showing = true;
        }

        private void NotificationWindowElement_Loaded(object sender, RoutedEventArgs e)
        {
            // This handler is attached on Loaded rather than in the constructor; Unloaded removes
            // it again.
            JobManager.JobsListChanged += JobManager_JobsListChanged;
        }

        private void NotificationWindowElement_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches every static and job handler so that static events do not keep calling a
            // closed window.
            SessionManager.ConnectionStateChanged -= SessionManager_ConnectionStateChanged;
            JobManager.JobsListChanged -= JobManager_JobsListChanged;
            JobManager.CurrentJobUpdated -= JobManager_CurrentJobUpdated;
            SessionManager.SessionChanged -= SessionManager_SessionChanged;

            _job.JobCompleted -= CloseNotificationWindow;
            _job.JobReseted -= ShowedJob_JobReseted;

            WindowTools.OnNotificationMouseOverChange -= NotificationWindow_OnNotificationMouseOverChange;
            // Clears the ItemsSource binding of the project list.
            BindingOperations.ClearBinding(ProjectsList, ItemsControl.ItemsSourceProperty);

            // The session may already be gone after logout, in which case there is nothing to
            // unsubscribe from.
            if (SessionManager.CurrentSession != null)
            {
                SessionManager.CurrentSession.SessionEnded -= CloseNotificationWindow;
            }
        }

        private void NotificationWindowElement_MouseEnter(object sender, MouseEventArgs e)
        {
            // Sets the shared mouse-over flag; WindowTools raises OnNotificationMouseOverChange,
            // which refreshes IsMouseOverNotification.
            WindowTools.MouseOverNotifications = true;
        }

        private void NotificationWindowElement_MouseLeave(object sender, MouseEventArgs e)
        {
            WindowTools.MouseOverNotifications = false;
        }

        private void Banner_MinimizeButtonClicked(object sender, EventArgs e)
        {
            // Slides the border down, leaving only its top part visible. The larger offset is used
            // when the taller selection UI is present.
            var margin = new Thickness(0, 325, 0, 0);

            if (NeedAccountOrProjectSelection)
            {
                margin = new Thickness(0, 612, 0, 0);
            }

            WindowTools.AnimateMargin(WindowBorder, margin, new PowerEase { EasingMode = EasingMode.EaseIn });
        }

        private void Banner_MaximizeButtonClicked(object sender, EventArgs e)
        {
            // A zero margin restores the border to its full position.
            WindowTools.AnimateMargin(WindowBorder, new Thickness(0), new PowerEase { EasingMode = EasingMode.EaseOut });
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            ToggleButtonChange(sender as FrameworkElement, true);
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            ToggleButtonChange(sender as FrameworkElement, false);
        }

        private void ToggleButtonChange(FrameworkElement sender, bool value)
        {
            // The element's Tag must hold a boxed int project id; anything else makes this cast
            // throw.
            var projectId = (int)sender.Tag;

            // Fire-and-forget: the task is not awaited, so neither its result nor any exception is
            // observed here.
            Task.Run(async () =>
            {
                // await to make the task async
                return await ApiCallerAccessor.Caller.UpdateProject(projectId, value);
            });
        }

        /// <summary>
        /// async void is needed for an event handler; ExecuteAction catches and logs its own
        /// exceptions.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteAction(ApplyToAll ? JobManager.JobActions.PrintAll : JobManager.JobActions.Print);
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // ApplyToAll chooses between deleting the shown job and deleting all jobs.
            await ExecuteAction(ApplyToAll ? JobManager.JobActions.DeleteAll : JobManager.JobActions.Delete);
        }

        /// <summary>
        /// Sets the loading state on the UI thread and runs the JobManager call on the thread pool.
        /// Any exception, including those from GetProjectId or GetAccountReference, is logged. The
        /// finally block always clears the loading state.
        /// </summary>
        private async Task ExecuteAction(JobManager.JobActions action)
        {
            SetLoading(true);

            try
            {
                await Task.Run(async () =>
                {
                    switch (action)
                    {
                        case JobManager.JobActions.Print:
                            // The project id and account reference are resolved now, from the
                            // current selections.
                            await JobManager.Print(_job, SessionManager.CurrentSession.User.Username, GetProjectId(), GetAccountReference());
                            break;
                        case JobManager.JobActions.PrintAll:
                            await JobManager.PrintAll(_job, SessionManager.CurrentSession.User.Username, GetProjectId(), GetAccountReference());
                            break;
                        case JobManager.JobActions.Delete:
                            JobManager.Delete(_job);
                            break;
                        case JobManager.JobActions.DeleteAll:
                            JobManager.DeleteAll(_job);
                            break;
                    }
                });
            }
            catch (Exception e)
            {
                _log.Error($"An unexpected error occurred in action {action}", e);
            }
            finally
            {
                SetLoading(false);
            }
        }

        /// <summary>
        /// Disables window controls when the window is loading
        /// </summary>
        private void SetLoading(bool isLoading)
        {
            // Besides the loading indicator, the logout, maximize and minimize buttons stop
            // receiving clicks while an action runs.
            IsLoading = isLoading;
            Banner.LogoutButton.IsHitTestVisible = !isLoading;
            Banner.MaximizeButton.IsHitTestVisible = !isLoading;
            Banner.MinimizeButton.IsHitTestVisible = !isLoading;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Back returns from the project screen to the account screen.
            IsAccountSelectionScreenActive = true;
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            // Forward leaves the account screen for the project screen; it is enabled only once an
            // account is selected.
            IsAccountSelectionScreenActive = false;
        }

        #region Controls

        private void ApplyToAllJobs_Click(object sender, MouseButtonEventArgs e)
        {
            // The click toggles the flag; Print and Delete read it when they run.
            ApplyToAll = !ApplyToAll;
        }

        private void ShowOptions_OnClick(object sender, RoutedEventArgs e)
        {
            AreOptionsVisible = !AreOptionsVisible;

            // Keeps the arrow rotation in step with the new state, as in the constructor.
            Arrow.LayoutTransform = new RotateTransform(AreOptionsVisible ? 0 : -90, 0.5, 0.5);
        }

        #endregion

        private void AnimateClosing()
        {
            // Slides the border 355 to the right while keeping its current Top, so a minimized
            // window closes from where it sits.
            Thickness margin = new Thickness(355, 0, 0, 0)
            {
                Top = WindowBorder.Margin.Top
            };

            // The window is closed only when the slide finishes; IsClosed is set after Close()
            // returns.
            WindowTools.AnimateMargin(WindowBorder, margin, new PowerEase { EasingMode = EasingMode.EaseIn }, () =>
            {
                Close();
                IsClosed = true;
            });

            // Fades the border out at the same time as the slide.
            WindowTools.AnimateOpacity(WindowBorder, 0);
        }

        /// <summary>
        /// Projects disabled gives 0. Exactly one project gives its id without any selection.
        /// Otherwise the selected project is used. If none applies, it throws, and ExecuteAction
        /// logs the exception.
        /// </summary>
        private int GetProjectId()
        {
            if (!SessionManager.CurrentServerInfo.Projects.Enabled) //server settings
            {
                return 0;
            }

            if (Projects.Count == 1)
            {
                return Projects.Single().Id;
            }

            if (SelectedProject != null)
            {
                return SelectedProject.Id;
            }

            throw new Exception("Cannot determine project id");
        }

        private string GetAccountReference()
        {
            // A job that already has a payment account, or a user with no accounts, sends no
            // reference.
            if (_job.PaymentAccount != null || Accounts.Count == 0)
            {
                return null;
            }

            if (Accounts.Count == 1)
            {
                // A single account is used even without a selection, including one whose limit is
                // reached.
                return Accounts.Single().Reference;
            }

            if (SelectedAccount != null)
            {
                return SelectedAccount.Reference;
            }

            // Several accounts with none selected cannot be resolved; ExecuteAction catches and
            // logs this exception.
            throw new Exception("Cannot determine account reference");
        }

        #endregion

        public void Dispose()
        {
            // Only the searcher is disposed here; event handlers are removed in the Unloaded
            // handler.
            _searcher?.Dispose();
        }
    }
}
