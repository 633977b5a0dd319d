/*
 * Shows job, popup, login and question windows when called from worker threads. Each window is
 * created on the WPF dispatcher. For jobs, login and questions, the calling thread then polls
 * until the window closes or the question is answered, so those calls block. After a window
 * closes, popups are realigned through WindowTools.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Windows.UI;

namespace FennoNo.SmartJobManager.Windows.Control
{
    public class NotificationProvider : INotificationProvider
    {
		/// <summary>
		/// Raised by ShowQuestion with a null sender. A handler must display the question and set
		/// the block's Value when done, or ShowQuestion keeps waiting.
		/// </summary>
		public static event EventHandler<NotificationProviderBlockObject> QuestionDisplayRequested;

		public void ShowJob(Job job)
        {
            // Assigned inside the dispatcher call, and Invoke runs synchronously, so the variable
            // is set before the polling loop reads it.
            NotificationWindow notifWindow = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                notifWindow = new NotificationWindow(job);
                notifWindow.Show();
				WindowTools.RequestRealign(); 
			});

            // Blocks the caller by checking every 100 ms until the window is closed. It must run
            // on a worker thread, because blocking the UI thread would keep the window from ever
            // closing.
            while (!notifWindow.IsClosed)
            {
                Task.Delay(100).Wait();
            }

            // When JobManager.JobCount is below two after the window closes, the popups are
            // realigned a second time.
            if (JobManager.JobCount < 2)
            {
                WindowTools.RequestRealign();
            }
        }

        public void ShowPopup(PopupAction action)
        {
            if (PopupActionWindow.IsDuplicate(action))
            {
                //Don't show identical popup window twice.
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                var popupWindow = new PopupActionWindow(action);
                popupWindow.Show();
            });
        }

        public void ShowLogin()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var lcw = LoginCredentialsWindow.Instance;
                // The close button is visible only when JobManager.JobCount is 0.
                lcw.Banner.IsCloseVisible = (JobManager.JobCount == 0);

                // Showing keeps the singleton window from being shown again when ShowLogin is
                // called while it is already open. Users load on a background task so that the
                // dispatcher call does not wait for them.
                if (!lcw.Showing)
                {
	                if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList) 
	                {
		                Task.Run(() => LoginCredentialsWindow.Instance.LoadUsers());
	                }

	                lcw.Show();
                    lcw.Showing = true;
                    WindowTools.RequestRealign();
                }
            });
            
            // Blocks the caller until the login window closes, checking every 100 ms.
            while (!LoginCredentialsWindow.Instance.IsClosed)
            {
                    Task.Delay(100).Wait();
            }

            Task.Run(() =>
            {
                //Wait for the window to perform the actual close 
                Task.Delay(50).Wait();
                WindowTools.RealignPopups();
            });
        }

        public bool ShowQuestion(Question question)
        {
            var answerBlock = new NotificationProviderBlockObject(question);

			if (QuestionDisplayRequested != null)
			{
				QuestionDisplayRequested(null, answerBlock);
            }

            // Waiting ends when Value becomes true or every handler has unsubscribed. With no
            // handler at all, the loop exits at once and returns UserAnswered as the block holds
            // it.
            while (!answerBlock.Value && (QuestionDisplayRequested != null))
            {
                    Task.Delay(50).Wait();
            }

            return answerBlock.UserAnswered;
        }
    }
}
