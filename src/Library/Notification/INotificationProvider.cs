using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.UdpCaller;

namespace FennoNo.SmartJobManager.Library.Notification
{
    /// <summary>
    /// Shows jobs, popups and the login prompt in the platform's user interface.
    /// </summary>
    public interface INotificationProvider
    {
        void ShowJob(Job job);

        void ShowPopup(PopupAction action);

        void ShowLogin();
    }
}
