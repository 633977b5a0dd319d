/*
 * Holds one question together with a boolean value and a flag for whether the user answered; only
 * the question is set at construction.
 */
using FennoNo.SmartJobManager.Library.ApiModels;
namespace FennoNo.SmartJobManager.Library.Notification
{
    public class NotificationProviderBlockObject
    {
        public NotificationProviderBlockObject(FennoNo.SmartJobManager.Library.ApiModels.Question question)
        {
            Question = question;
        }

        public bool Value { get; set; }

        public bool UserAnswered { get; set; }

        public Question Question { get; set; }
    }
}
