using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Windows.Utils;
using NotificationActionType = FennoNo.SmartJobManager.Library.UdpCaller.PopupAction.ActionTypes;

namespace FennoNo.SmartJobManager.Windows.UI
{
    /// <summary>
    /// Logika interakce pro PopupActionWindow.xaml
    /// </summary>
    public partial class PopupActionWindow : Window, INotifyPropertyChanged, INotificationWindow
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _showing;
        private bool _dismissed;


	    public bool Showing
	    {
		    get => _showing;
	        set
	        {
	            _showing = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Showing)));
            }
	    }

        public string WindowIcon => "/SmartJobManager;component/UI/Images/AppIcons/" + Constants.Branding + ".ico";
        public bool IsMouseOverNotification => WindowTools.MouseOverNotifications;

        public Visibility BorderVisible => IsLoaded ? Visibility.Visible : Visibility.Hidden;

        public static bool IsDuplicate(PopupAction newData)
        {
            PopupActionWindow samePopup = null;
            // Call only from a thread other than the UI thread: Wait blocks the caller until the
            // dispatcher has run the lookup.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                samePopup = Application.Current.Windows.OfType<PopupActionWindow>().FirstOrDefault(x => !x._dismissed &&
                    x.DataToDisplay.Type == newData.Type && x.DataToDisplay.Title == newData.Title &&
                    x.DataToDisplay.Text == newData.Text);
            }).Wait();
            // A popup with the same Type, Title and Text is not shown twice; the open one gets a
            // fresh fifteen seconds instead. One that is already fading out does not count.
            if (samePopup != null)
            {
                samePopup.ResetDismissTimer();
                return true;
            }
            return false;
        }

        public PopupAction DataToDisplay { get; set; }

        private DispatcherTimer dismissTimer = new DispatcherTimer()
        {
            Interval = new TimeSpan(0, 0, 15)
        };


        public PopupActionWindow(PopupAction action)
        {
            // Subscribe to this static event so when user hovers over JobCountInfoWindow,
            // all other notification windows become unmovable, so they don't get in the
            // way of main window
            WindowTools.OnNotificationMouseOverChange += NotificationWindow_OnNotificationMouseOverChange;
            DataToDisplay = action;
            dismissTimer.Tick += DismissTimer_Tick;
            InitializeComponent();
        }


        public void ResetDismissTimer()
        {
            dismissTimer.Stop();
            dismissTimer.Start();
        }




        private void DismissTimer_Tick(object sender, EventArgs e)
        {
            Dismiss();
            // Stop so the tick fires once and Dismiss is not repeated during the fade.
            dismissTimer.Stop();
        }

        /*
         * If possible, align this window above the first NotificationWindow if it is open,
         * otherwise above LoginCredentialsWindow if it is showing,
         * or to the bottom right corner of the screen if neither is open
         */
        private double[] GetAlignmentValues()
        {
            Window alignToThis = null;
            var windows = Application.Current.Windows;
            var screen = SystemParameters.WorkArea;
            var topDefault = screen.Bottom - Height;
            var leftDefault = screen.Right - Width;
            if (windows.OfType<NotificationWindow>().Any())
            {
                alignToThis = windows.OfType<NotificationWindow>().FirstOrDefault();
            }
            else if (LoginCredentialsWindow.Instance.Showing)
            {
                alignToThis = LoginCredentialsWindow.Instance;
            }

            if (alignToThis != null)
            {
                topDefault = alignToThis.Top - Height - 15d;
                leftDefault = alignToThis.Left;
            }

            // Each popup listed before this one pushes it up by its height plus a 15 px gap.
            // Example: work area bottom 1040 and Height 140 give 900 for the first popup and 745
            // for the second.
            foreach (var notificationWindow in Application.Current.Windows.OfType<PopupActionWindow>())
            {
                if (notificationWindow == this)
                {
                    break;
                }

                topDefault -= 15d + notificationWindow.Height;
            }

            // Index 0 is Top, index 1 is Left.
            return new[] {topDefault, leftDefault};
        }


        //Handle when window content is rendered. Align it, subscribe to realignment and start the dismiss timer
        private void JobCountInfoWindowElement_ContentRendered(object sender, EventArgs e)
        {
            AlignAboveNotifications();
            // BorderVisible depends on IsLoaded and raises no change of its own, so raise it here.
            // The border then appears only once the window has been positioned.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BorderVisible)));

            // Realignment is subscribed only after the first placement; Dismiss removes it so a
            // fading window stays where it is.
            WindowTools.OnRealignPopups += WindowTools_OnRealignPopups;
            dismissTimer.Start();
            Showing = true;
        }

        private void WindowTools_OnRealignPopups(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                if (Showing)
                {
                    // Only Top is animated; Left stays where the first alignment put it.
                    WindowTools.ReAlignAnimation(GetAlignmentValues()[0], this, null);
                }
            });
        }

        private void AlignAboveNotifications()
        {
            var alignmentValues = GetAlignmentValues();
            Top = alignmentValues[0];
            Left = alignmentValues[1];
        }


        //Start the closing animation of the window
        private void Dismiss()
        {
            // Cleared before the fade so realignment skips this window and a second X click does
            // not restart the animation. The timer is stopped for a dismissal by the X button.
            Showing = false;
            _dismissed = true;
            dismissTimer.Stop();
            if (IsMouseOver)
            {
                ((Storyboard) Resources["ClosingAnimationMouseover"]).Begin(this);
            }
            else
            {
                ((Storyboard) Resources["ClosingAnimation"]).Begin(this);
            }

            WindowTools.OnRealignPopups -= WindowTools_OnRealignPopups;
        }


        //Close the window when the Fade Animation has finished
        private void ClosingAnimation_Completed(object sender, EventArgs e)
        {
            // Close before realigning so this window no longer counts in the stacking and the
            // others close the gap. The static event no longer holds the closed window.
            WindowTools.OnNotificationMouseOverChange -= NotificationWindow_OnNotificationMouseOverChange;
            Close();
            WindowTools.RealignPopups();
        }


        //Close the window when X is clicked
        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            if (Showing)
            {
                Dismiss();
            }
        }
        
        private void NotificationWindow_OnNotificationMouseOverChange(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMouseOverNotification)));
        }

        private void PopupActionWindowElement_MouseEnter(object sender, MouseEventArgs e)
        {
            WindowTools.MouseOverNotifications = true;
        }

        private void PopupActionWindowElement_MouseLeave(object sender, MouseEventArgs e)
        {
            WindowTools.MouseOverNotifications = false;
        }

        /// <summary>
        /// Wrapped title height grows with both line height and line count, roughly the square of
        /// FontSize, hence the square root. Example: height 144 gives sqrt(100/144) ≈ 0.83, so 18
        /// becomes 15. The new size raises SizeChanged again until the height is at most 100.
        /// </summary>
        private void TextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var fullHeight = 100.0;
            if (TxtBlockTitle.ActualHeight > fullHeight)
            {
                // TextBlock is 'overflowing' if ActualHeight > fullHeight -> font is too big
                // we just need square root of the number to scale the FontSize by
                var coeficient = Math.Sqrt(fullHeight / TxtBlockTitle.ActualHeight);
                // Round down so the text doesn't hit the bottom
                TxtBlockTitle.FontSize = Math.Floor(TxtBlockTitle.FontSize * coeficient);
            }
        }
        double INotificationWindow.Top
        {
            get => Top;
            set => Top = value;
        }
    }
}
