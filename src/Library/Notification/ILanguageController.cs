namespace FennoNo.SmartJobManager.Library.Notification
{
    /// <summary>
    /// Translations and the UI culture, provided by the platform's user interface.
    /// </summary>
    public interface ILanguageController
    {
        /// <summary>
        /// Restores the culture the application started with.
        /// </summary>
        void ChangeCulture();

        void ChangeCulture(string lang);

        string GetTranslation(string key);
    }
}
