/*
 * Static helpers shared by popup windows: bottom-right positioning, half-second animations of a
 * window's Top, an element's margin or its opacity, and a small event hub. RequestRealign and
 * RealignPopups raise static events with a null sender for subscribers, and MouseOverNotifications
 * is a process-wide flag whose every set is broadcast. Each animation holds its end value, so the
 * animated value outranks later plain assignments to that property while the animation stays
 * applied.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using FennoNo.SmartJobManager.Library.Notification;

namespace FennoNo.SmartJobManager.Windows.UI
{
    public static class WindowTools
    {
        private static bool _mouseOverNotifications;
        
        public static event EventHandler OnRequestRealign;
        public static event EventHandler OnRealignPopups;
        public static event EventHandler OnNotificationMouseOverChange;
        
        public static bool MouseOverNotifications
        {
            get => _mouseOverNotifications;
            // Raises the event on every set, even when the value is unchanged.
            set
            {
                _mouseOverNotifications = value;
                OnNotificationMouseOverChange?.Invoke(null, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Slides the window's Top to the given value over 500 ms with an ease-out curve; the
        /// optional handler runs when the slide completes.
        /// </summary>
        public static void ReAlignAnimation(double to, Window target, EventHandler handler = null)
        {
            var animation = new DoubleAnimation(to, new TimeSpan(0, 0, 0, 0, 500), FillBehavior.HoldEnd)
            {
                EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
            };

            if (handler != null)
            {
                animation.Completed += handler;
            }

            target.BeginAnimation(Window.TopProperty, animation);
        }

        /// <summary>
        /// Uses the work area, which excludes the taskbar; with a right edge of 1920, a bottom of
        /// 1040 and a 300x200 window, Left becomes 1620 and Top 840. Width and Height must be
        /// explicit, since an unset size (NaN) makes both results NaN.
        /// </summary>
        public static void AlignToBottomRight(Window wnd)
        {
            var desktopWorkingArea = SystemParameters.WorkArea;
            wnd.Left = desktopWorkingArea.Right - wnd.Width;
            wnd.Top = desktopWorkingArea.Bottom - wnd.Height;
        }

        /// <summary>
        /// With more than one job the request goes to OnRequestRealign subscribers; with one or
        /// none the popups are realigned directly.
        /// </summary>
        public static void RequestRealign()
        {
            if (JobManager.JobCount > 1)
            {
                OnRequestRealign?.Invoke(null, EventArgs.Empty);
            }
            else
            {
                RealignPopups();
            }
        }

        public static void RealignPopups()
        {
            OnRealignPopups?.Invoke(null, EventArgs.Empty);
        }
        
        /// <summary>
        /// The storyboard targets the element by its Name and is begun on the element itself, so
        /// the name is resolved in that element's scope; the callback fires when the 0.5 s margin
        /// animation completes.
        /// </summary>
        public static void AnimateMargin(
            this FrameworkElement el,
            Thickness th,
            IEasingFunction easingFunction = null,
            Action completedCallback = null)
        {
            var sb = new Storyboard();
            var margAnimate = new ThicknessAnimation
            {
                BeginTime = TimeSpan.FromSeconds(0),
                EasingFunction = easingFunction,
                To = th,
                Duration = new Duration(TimeSpan.FromSeconds(0.5)),
                FillBehavior = FillBehavior.HoldEnd
            };

            margAnimate.SetValue(Storyboard.TargetNameProperty, el.Name);
            Storyboard.SetTargetProperty(margAnimate, new PropertyPath(FrameworkElement.MarginProperty));
            margAnimate.Completed += (sender, args) => completedCallback?.Invoke();

            sb.Children.Add(margAnimate);
            sb.Begin(el);
        }
        
        /// <summary>
        /// Three key frames keep the current opacity for the first 0.25 s, then move to op by 0.5
        /// s; fading from 1 to 0 stays at 1 until 0.25 s and reaches 0 at 0.5 s.
        /// </summary>
        public static void AnimateOpacity(
            this FrameworkElement el,
            double op,
            Action completedCallback = null)
        {
            var sb = new Storyboard();
            var opacityAnimate = new DoubleAnimationUsingKeyFrames
            {
                BeginTime = TimeSpan.FromSeconds(0),
                Duration = new Duration(TimeSpan.FromSeconds(0.5)),
                FillBehavior = FillBehavior.HoldEnd
            };

            opacityAnimate.SetValue(Storyboard.TargetNameProperty, el.Name);
            Storyboard.SetTargetProperty(opacityAnimate, new PropertyPath(UIElement.OpacityProperty));
            opacityAnimate.Completed += (sender, args) => completedCallback?.Invoke();

            opacityAnimate.KeyFrames.Add(new EasingDoubleKeyFrame {KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)), Value = el.Opacity});
            opacityAnimate.KeyFrames.Add(new EasingDoubleKeyFrame {KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.25)), Value = el.Opacity});
            opacityAnimate.KeyFrames.Add(new EasingDoubleKeyFrame {KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5)), Value = op});
            
            sb.Children.Add(opacityAnimate);
            sb.Begin(el);
        }
    }
}
