/*
 * Drives the tray application's startup and lifetime. Application_Startup allows one instance
 * through a named mutex. When arguments are present, it runs one of three verbs (setup, encrypt,
 * upgrade) and exits with that verb's code. Otherwise it configures logging, brand colours,
 * culture and the tray icon, then connects the session on a background task. Connection changes
 * pick the tray icon image and decide whether a login prompt or an applet window pops up. Session
 * changes refresh the menu bindings through PropertyChanged. On application exit or Windows
 * session end, SessionManager is notified.
 */
using H.NotifyIcon;

using log4net;
using log4net.Config;

using Microsoft.Extensions.CommandLineUtils;

using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.Control;
using FennoNo.SmartJobManager.Windows.Properties;
using FennoNo.SmartJobManager.Windows.UI;

using Newtonsoft.Json;

using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Application = System.Windows.Application;

namespace FennoNo.SmartJobManager.Windows
{
    public partial class App : IDisposable, INotifyPropertyChanged
    {
        #region Static Fields

        private static readonly log4net.ILog log = LogManager.GetLogger(typeof(App));

        /// <summary>
        /// Logged by the setup verb.
        /// </summary>
        private static string _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Created with initiallyOwned true, so the first process to create this name holds it. In
        /// a later process, WaitOne with a zero timeout returns false at once.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{3D8610F3-49D0-400E-A31A-F6A0E45FDBA4}");

        private static ResourceManager resources = new ResourceManager(typeof(Resources));

        #endregion

        #region Fields

        private TaskbarIcon barIcon;

        private Icon ConnectedIcon;

        private Icon DisconnectedIcon;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// Machine-session authentication hides the logout menu entry.
        /// </summary>
        public Visibility CanLogout => UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession
                           ? Visibility.Collapsed
                           : Visibility.Visible;

        public string RefreshHeader => resources.GetString("Refresh");

        public string LogoutHeader => resources.GetString("Logout");

        /// <summary>
        /// Logout is enabled only while a user session exists.
        /// </summary>
        public bool IsLogoutEnabled => SessionManager.UserSession != null;

        #endregion

        #region Methods

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The check comes before argument handling, so a command-line verb also exits early
            // while another instance is running.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                MessageBox.Show(resources.GetString("AlreadyRunning"), "Smart Job Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                Environment.Exit(0);
            }

            // The process exit code is the value returned by the verb's OnExecute handler, 0 for
            // success and 1 for failure.
            if (e.Args.Any())
            {
                var commandLineApplication = new CommandLineApplication(throwOnUnexpectedArg: true);

                SetupCommand(commandLineApplication);
                SetupEncryptCommand(commandLineApplication);
                SetupUpgradeCommand(commandLineApplication);

                Environment.Exit(commandLineApplication.Execute(e.Args));
            }

            // Reached only on the interactive path, because both earlier branches exit the
            // process.
            mutex.ReleaseMutex();

            // The handler only logs and leaves Handled unset, so WPF's default handling of the
            // exception still follows.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            NotificationProvider.QuestionDisplayRequested += QuestionWindow.NotificationProvider_QuestionDisplayRequested;

            XmlConfigurator.Configure();

            log.Info($"Starting SJM Windows version: {Assembly.GetExecutingAssembly().GetName().Version}");

            // Points the green and button brushes at the orange resources before any window is
            // created, so every window picks up the brand colours.
            if (Constants.Branding == Constants.Brands.branoTor.ToString())
            {
                Application.Current.Resources["Green"] = Application.Current.Resources["Orange"];
                Application.Current.Resources["ButtonBackground"] = Application.Current.Resources["Orange"];
                Application.Current.Resources["ButtonBackgroundMouseOver"] = Application.Current.Resources["OrangeButtonMouseOver"];
                Application.Current.Resources["ButtonBackgroundPressed"] = Application.Current.Resources["OrangeButtonMouseClick"];
            }

            var languageController = new LanguageController();

            languageController.ChangeCulture();

            // Icon files are loaded from the Icons folder next to the executable, with file names
            // taken from configuration.
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Icons\\");

            this.ConnectedIcon = new Icon(path + Constants.ConfigurationSJM["BrandIcon"]);
            this.DisconnectedIcon = new Icon(path + Constants.ConfigurationSJM["BrandGrayIcon"]);

            this.barIcon = (TaskbarIcon)this.FindResource("SJMTaskbarIcon");

            // The icon starts out grey, until PopupApplet sets the connected or disconnected
            // image.
            this.barIcon.Icon = this.DisconnectedIcon;
            this.barIcon.ForceCreate(false);
            this.barIcon.TrayLeftMouseDown += BarIcon_TrayLeftMouseDown;
            SessionManager.SessionChanged += this.SessionManager_SessionChanged;

            // Connect runs off the UI thread. The connection handler is attached only after
            // Connect completes, so the first popup comes from the direct PopupApplet call using
            // the current IsConnected.
            Task.Run(
                async () =>
                    {
                        await SessionManager.Connect();
                        SessionManager.ConnectionStateChanged += this.SessionManager_ConnectionStateChanged;
                        this.PopupApplet();
                    });
        }

        private void SetupCommand(CommandLineApplication commandLineApplication)
        {
            commandLineApplication.Command(
                "setup",
                c =>
                    {
                        c.OnExecute(
                            () =>
                                {
                                    const string file = "SetupSettings.cfg";
                                    log.Info($"Setup values in Registry {Constants.Branding} SmartJobManager.Windows {_version}");
                                    // The relative path resolves against the working directory. A
                                    // read or parse failure throws out of the command instead of
                                    // returning 1.
                                    var us = JsonConvert.DeserializeObject<UniversalSettings>(File.ReadAllText(file));

                                    if (!us.StoreInRegistry(log))
                                    {
                                        log.Error("Cannot store settings in Registry");
                                        return 1;
                                    }

                                    return 0;
                                });
                    },
                throwOnUnexpectedArg: false);
        }

        private void SetupEncryptCommand(CommandLineApplication commandLineApplication)
        {
            commandLineApplication.Command(
                "encrypt",
                c =>
                    {
                        // The option is optional: without -csv, the encrypt verb does nothing and
                        // returns 0.
                        var csvFilePath = c.Option("-csv <csvFile>", "Csv file to encrypt", CommandOptionType.SingleValue);

                        c.OnExecute(
                            () =>
                                {
                                    log.Info("Running encrypt command");
                                    if (csvFilePath.HasValue())
                                    {
                                        if (!this.EncryptCsvFile(csvFilePath.Value()))
                                            return 1;
                                    }
                                    return 0;
                                });
                    },
                throwOnUnexpectedArg: false);
        }

        private void SetupUpgradeCommand(CommandLineApplication commandLineApplication)
        {
            commandLineApplication.Command(
                "upgrade",
                c =>
                    {
                        c.OnExecute(
                            () =>
                                {
                                    log.Info("Running upgrade command");
                                    // The CSV is encrypted only when AlterServerInfo is set.
                                    // Otherwise the upgrade verb succeeds without work.
                                    if (UniversalSettings.AlterServerInfo && !this.EncryptCsvFile(UniversalSettings.AlterServerInfoCsvFile))
                                    {
                                        return 1;
                                    }

                                    return 0;
                                });
                    },
                throwOnUnexpectedArg: false);
        }

        /// <summary>
        /// Decryption is used as the test. If it succeeds, the file is already encrypted and left
        /// as is. Any failure is taken to mean plain text, which is encrypted and written back in
        /// place. Running it twice is harmless because the second run decrypts. The method returns
        /// false only when reading, encrypting or writing throws.
        /// </summary>
        private bool EncryptCsvFile(string csvFilePath)
        {
            try
            {
                var absolutePath = Path.GetFullPath(csvFilePath);

                log.Info("Reading CSV file " + absolutePath);

                var csvLines = File.ReadAllText(absolutePath);

                var encrypted = false;

                try
                {
                    // The decrypted text is discarded; only whether decryption throws matters.
                    csvLines.Decrypt(UniversalSettings.Entropy);
                    encrypted = true;
                    log.Info("CSV file doesn't need encryption");
                }
                catch
                {
                    log.Info("CSV file needs encryption");
                }

                if (!encrypted)
                {
                    csvLines = csvLines.Encrypt(UniversalSettings.Entropy);
                    File.WriteAllText(absolutePath, csvLines);

                    log.Info("CSV file encrypted and saved");
                }
            }
            catch (Exception e)
            {
                log.Error("Encrypt CSV file error", e);
                return false;
            }

            return true;
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            log.Error("UNHANDLED EXCEPTION", e.Exception);
        }

        /// <summary>
        /// Releases both tray icon images.
        /// </summary>
        public void Dispose()
        {
            this.ConnectedIcon?.Dispose();
            this.DisconnectedIcon?.Dispose();
        }

        /// <summary>
        /// Raises change notifications so bindings re-read the logout state and the menu headers
        /// after a login or logout. CanLogout is not raised here.
        /// </summary>
        private void SessionManager_SessionChanged(object sender, EventArgs e)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsLogoutEnabled)));
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.RefreshHeader)));
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.LogoutHeader)));
        }

        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            this.PopupApplet(e);
        }

        /// <summary>
        /// The icon is chosen on the calling thread, then applied on the UI thread after a 125 ms
        /// delay. An explicit false never shows the login prompt. Example: a disconnect (false)
        /// with no applet open and zero jobs opens an applet; a reconnect (true) with remembered
        /// credentials shows the login prompt instead.
        /// </summary>
        private void PopupApplet(bool? connectedOverride = null)
        {
            var iconToShow = (connectedOverride ?? SessionManager.IsConnected) ? this.ConnectedIcon : this.DisconnectedIcon;

            Task.Run(
                () =>
                    {
                        Task.Delay(125).Wait();
                        this.Dispatcher.Invoke(new Action(() =>
                            {
                                this.barIcon.Icon = iconToShow;

                                var popups = Current.Windows.OfType<TaskbarAppletWindow>();

                                if (connectedOverride != false && UniversalSettings.HasUserAuthenticationInfo &&
                                    UniversalSettings.RememberMeOption &&
                                    UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
                                {
                                    // If Instance is null, the comparison is false, so no prompt
                                    // is shown.
                                    if (LoginCredentialsWindow.Instance?.Showing == false)
                                    {
                                        // The login prompt is shown from a separate task rather
                                        // than inside this dispatcher call.
                                        Task.Run(() => new NotificationProvider().ShowLogin());
                                    }
                                }
                                else if (!popups.Any() && JobManager.JobCount == 0)
                                {
                                    new TaskbarAppletWindow(5).Show();
                                }
                            }));
                    });
        }

        /// <summary>
        /// A click opens an applet only if none is already open.
        /// </summary>
        private void BarIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            var popups = Current.Windows.OfType<TaskbarAppletWindow>();

            if (!popups.Any())
            {
                new TaskbarAppletWindow().Show();
            }
        }

        /// <summary>
        /// Stored authentication info is cleared before logout.
        /// </summary>
        private void MenuLogout_Click(object sender, RoutedEventArgs e)
        {
            UniversalSettings.ResetUserAuthInfoSettings();
            SessionManager.UserSession?.Logout();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            log.Debug("Application shutting down");
            // The tray icon is hidden before SessionManager is told the application is exiting.
            this.barIcon.Visibility = Visibility.Hidden;
            SessionManager.OnAppExit();
        }

        /// <summary>
        /// Windows logoff or shutdown gets the same SessionManager exit handling as a normal exit.
        /// </summary>
        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            log.Debug("Windows session ending");
            SessionManager.OnAppExit();
        }

        #endregion
    }
}
