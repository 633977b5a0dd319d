namespace FennoNo.SmartJobManager.Windows.Utils
{
    /// <summary>
    /// A notification popup that can be stacked by its top position.
    /// </summary>
    public interface INotificationWindow
    {
        double Top { get; set; }
    }
}
