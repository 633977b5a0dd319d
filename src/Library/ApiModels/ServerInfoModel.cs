using Newtonsoft.Json;
using System;
using System.Drawing;
using System.IO;
using log4net;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.Session;
using System.Timers;
using System.Threading.Tasks;
using System.Reflection;

namespace FennoNo.SmartJobManager.Library.ApiModels 
{
    /// <summary>
    /// Server configuration plus a process-wide cached copy that is refreshed from the server on a
    /// timer, and the logo image to show.
    /// </summary>
    public class ServerInfoModel : ServerConfigModel
    {
        /// <summary>
        ///  Logger
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ServerInfoModel));

        /// <summary>
        ///  Timer fires after a random delay of 60 to 300 seconds and calls GetServerInfo
        /// </summary>
        private static Timer randomTimer = new Timer
        {
            Interval = new Random().Next(60, 300) * 1000
        };

        /// <summary>
        /// Gets a value indicating whether a server info update is pending.
        /// </summary>
        /// <value><c>true</c> if update pending; otherwise, <c>false</c>.</value>
        public static bool UpdatePending
        {
            get
            {
                return randomTimer.Enabled;
            }
        }
        /// <summary>
        /// Serializes refreshes, so the cached info and the change event do not interleave between
        /// the timer thread and callers.
        /// </summary>
        private static object lockobject = new object();

        // Occurs when image changes
        public static event EventHandler ImageChanged;

        static ServerInfoModel()
        {
            randomTimer.Elapsed += RandomTimer_Elapsed;
        }

        /// <summary>
        /// Gets the currency symbol.
        /// </summary>
        /// <value>The currency.</value>
        public string Currency
        {
            get
            {
                // Throws if Locale was not delivered by the server.
                return Locale.CurrencySymbol;
            }
        }

        /// <summary>
        /// Gets the image url.
        /// </summary>
        /// <value>The image.</value>
        /// 
        public string Image
        {
            get
            {
                // Throws if Personalization was not delivered by the server.
                return this.Personalization.logoUrl;
            }
        }

        public int CurrencyPrecision
        {
            get
            {
                return Locale.CurrencyPrecision;
            }
        }
        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <value>The text describing the service reachable at Url</value>
        public string Text
        {
            get {
                return this.Sjm?.Title;
            }
        }
        /// <summary>
        /// Gets the link.
        /// </summary>
        /// <value>The link containing service info and Url</value>
        public string Link {
            get
            {
                return this.Sjm?.Link;
            }
        }


        /// <summary>
        /// Kept out of JSON; it is filled from an embedded resource, a file on disk or a download.
        /// </summary>
        [JsonIgnore]
        public System.Drawing.Image ImageObject { get; set; }

        private static ServerInfoModel _currentServerInfo { get; set; }
        /// <summary>
        /// Gets the actual server information data.
        /// </summary>
        /// <value>The actual server information.</value>
        public static ServerInfoModel CurrentServerInfo
        {
            get
            {
                // A pending timer means the cached copy is due for a refresh, so the getter
                // fetches now instead of waiting for the timer.
                if (_currentServerInfo == null || randomTimer.Enabled)
                {
                    GetServerInfo();
                }
                return _currentServerInfo;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerInfoModel"/> class.
        /// </summary>
        public ServerInfoModel()
        {
            // Every instance, including one created by deserializing, first gets the built-in
            // logo; the downloaded logo replaces it later.
            SetImageStream();
        }

        /// <summary>
        /// Randoms the timer elapsed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private static void RandomTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            GetServerInfo();
        }

        /// <summary>
        /// Updateds the current server info and start the timer.
        /// </summary>
        public static void UpdatedCurrentServerInfo()
        {
            // Guard against a second start, which would leave the pending delay unchanged anyway
            // but keeps the call idempotent.
            if (randomTimer.Enabled)
            {
                return;
            }

            randomTimer.Start();
        }

        /// <summary>
        /// Gets the server information.
        /// </summary>
        private static void GetServerInfo()
        {
            // Stopping first clears UpdatePending even when no refresh happens because the session
            // is offline.
            randomTimer.Stop();

            if (!SessionManager.IsConnected)
            {
                return;
            }

            lock (lockobject)
            {
                CallUpdateServerInfo();
                SessionManager.FireServerInfoChanged();
            }
        }

        /// <summary>
        /// Calls the update server info.
        /// </summary>
        public static void CallUpdateServerInfo()
        {
            // Blocks the calling thread until the call finishes; running it on the thread pool
            // keeps the awaited work off the caller's synchronization context.
            _currentServerInfo = Task.Run(() => ApiCallerAccessor.Caller.GetServerInfo()).Result;
            Stream imageStream = null;
            // No download happens when the server reports no logo address.
            if (!String.IsNullOrEmpty(_currentServerInfo?.Image))
            { 
                imageStream = Task.Run(() => ApiCallerAccessor.Caller.DownloadFile(_currentServerInfo.Image)).Result;
            }
            if (imageStream != null)
            {
                // When the download returns no stream, the built-in logo set by the constructor
                // stays in place.
                _currentServerInfo?.SetImageStream(imageStream);
            }
            
        }

        private void SetLogoImage()
        {
            // Logo files are looked up in an Icons folder next to the executing assembly.
            String iconsDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Icons\\");
            try
            {
                this.ImageObject = System.Drawing.Image.FromFile(iconsDir + Constants.ConfigurationSJM["BrandLogo"]);
                ImageChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception e)
            {
                // A missing or unreadable logo is logged and the image is left unchanged.
                log.Warn("Failed to load custom image", e);
            }
        }

        private void SetImageStream()
        {
            // Looks for an embedded logo in the entry assembly, named after the branding; a file
            // on disk is used only when no such resource exists.
            Stream imageStream = Assembly.GetEntryAssembly().GetManifestResourceStream("FennoNo.SmartJobManager.Windows.UI.Images.Icons." + Constants.Branding + "-logo.png");
            if (imageStream == null)
                SetLogoImage();
            else
                this.SetImageStream(imageStream);
        }
        private void SetImageStream(Stream customStream)
        {
            try
            {
                // GDI+ needs the stream kept open for the life of the image, so the stream is not
                // disposed here.
                this.ImageObject = System.Drawing.Image.FromStream(customStream);
                ImageChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception e)
            {
                log.Warn("Failed to load custom image", e);
                // The stream is kept only for an image made from it.
                customStream.Dispose();
            }

        }
    }
}
