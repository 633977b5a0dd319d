/*
 * Switches the application's language by pointing the generated resource class and the thread
 * cultures at one culture, and looks up translated strings by key.
 */
using System.Globalization;
using System.Text;
using System.Threading;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Windows.Properties;

namespace FennoNo.SmartJobManager.Windows.Control
{
    public class LanguageController : ILanguageController
    {
        /// <summary>
        /// The UI culture when this class is first used, before it applies any: the one that
        /// ChangeCulture() restores.
        /// </summary>
        private static readonly CultureInfo _originalCultureInfo;

        static LanguageController()
        {
            _originalCultureInfo = CultureInfo.CurrentUICulture;
        }

        public void ChangeCulture()
        {
            ChangeCulture(_originalCultureInfo);
        }

        /// <summary>
        /// GetCultureInfo throws CultureNotFoundException for an unknown name, and in that case no
        /// culture is changed.
        /// </summary>
        public void ChangeCulture(string lang)
        {
            ChangeCulture(CultureInfo.GetCultureInfo(lang));
        }

        /// <summary>
        /// Sets the resource culture, the current thread's culture and UI culture, and the defaults
        /// for threads created later, so that text and formatting all follow the same language.
        /// </summary>
        public static void ChangeCulture(CultureInfo selectCulture)
        {
            Resources.Culture = selectCulture;

            Thread.CurrentThread.CurrentCulture = selectCulture;
            Thread.CurrentThread.CurrentUICulture = selectCulture;
            CultureInfo.DefaultThreadCurrentCulture = selectCulture;
            CultureInfo.DefaultThreadCurrentUICulture = selectCulture;
        }

        /// <summary>
        /// Looks up the key in the current UI culture, which ChangeCulture sets, and returns null
        /// when no resource has this key.
        /// </summary>
        public string GetTranslation(string key)
        {
            return Resources.ResourceManager.GetString(key);
        }
    }
}
