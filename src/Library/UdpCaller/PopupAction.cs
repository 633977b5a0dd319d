/*
 * Holds one popup request as plain settable data: its kind, numbered 1 to 4 by ActionTypes, a
 * title, a text and a string Uuid.
 */
#nullable enable


namespace FennoNo.SmartJobManager.Library.UdpCaller
{
    public class PopupAction
    {
        public enum ActionTypes
        {
            Info = 1,
            Warning = 2,
            Error = 3,
            Notice = 4,
        }
        
        public ActionTypes Type { get; set; }

        public string? Title { get; set; }

        public string? Text { get; set; }

        public string? Uuid { get; set; }

        public PopupAction()
        {
        }
    }
}
