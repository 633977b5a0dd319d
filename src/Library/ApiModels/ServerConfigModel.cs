using Newtonsoft.Json;
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    /// <summary>
    /// Server configuration tree; properties without JsonProperty rely on the serializer's
    /// case-insensitive name matching when reading.
    /// </summary>
    public class ServerConfigModel
    {
        public class PersonalizationModel
        {
            public PersonalizationModel()
            {
            }

            /// <summary>
            /// Read by ServerInfoModel.Image as the address of the logo to download.
            /// </summary>
            public string logoUrl { get; set; }
            public string terminalLogoUrl { get; set; }
            public string TerminalThemeId { get; set; }
        }

        public class SJMModel
        {
            public SJMModel()
            {
            }

            public string Title { get; set; }
            public string Link { get; set; }
        }

        public class MobileModel
        {
            public MobileModel()
            {
            }

            public bool Enabled { get; set; }
            public bool AllowPrintersLogin { get; set; }
            public string Hostname { get; set; }
            public int Port { get; set; }
            public string MobileUnlockUrl { get; set; }
        }

        public class ProjectsModel
        {
            public ProjectsModel()
            {
            }

            public bool Enabled { get; set; }
            public bool AllowNoProject { get; set; }
            public bool ScanProjectEnabled { get; set; }
            public bool EnableOnLocalPrinters { get; set; }
        }


        /// <summary>
        /// Server-wide switch for credit accounting.
        /// </summary>
        public class CreditModel
        {
            public CreditModel()
            {
            }

            /// <summary>
            /// Gets or sets a value indicating whether credit is enabled.
            /// </summary>
            /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Server-wide switch for quota accounting.
        /// </summary>
        public class QuotaModel
        {
            public QuotaModel()
            {
            }

            /// <summary>
            /// Gets or sets a value indicating whether quota is enabled.
            /// </summary>
            /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Mode is kept as the raw number sent by the server.
        /// </summary>
        public class AccountingModel
        {
            public AccountingModel()
            {
            }

            public int Mode { get; set; }
        }
        /// <summary>
        /// Locale settings that drive how prices are formatted.
        /// </summary>
        public class LocaleModel
        {
            public LocaleModel()
            {
            }

            /// <summary>
            /// Gets or sets the locale.
            /// </summary>
            /// <value>The locale.</value>
            [JsonProperty("lang")]
            public string Locale { get; set; }
            /// <summary>
            /// Gets or sets the currency precision.
            /// </summary>
            /// <value>The currency precision.</value>
            public int CurrencyPrecision { get; set; }
            /// <summary>
            /// Gets or sets the currency symbol.
            /// </summary>
            /// <value>The currency symbol.</value>
            [JsonProperty("currency")]
            public string CurrencySymbol { get; set; }
        }

        public class NetworkModel
        {
            public NetworkModel()
            {
            }

            /// <summary>
            /// Gets or sets the hostname.
            /// </summary>
            /// <value>The hostname.</value>
            public string Hostname { get; set; }
            /// <summary>
            /// Gets or sets the web server port.
            /// </summary>
            /// <value>The web server port.</value>
            public int WebServerPort { get; set; }
            /// <summary>
            /// Gets or sets the web server port ssl.
            /// </summary>
            /// <value>The web server port ssl.</value>
            public int WebServerPortSsl { get; set; }
            /// <summary>
            /// Kept under its JSON-style name; deserializing still matches it case-insensitively.
            /// </summary>
            public int smtpPort { get; set; }
        }

        public class PrintersModel
        {
            /// <summary>
            /// Click counting variants; the members serialize by name or by position, so their
            /// order must not change.
            /// </summary>
            public enum ClickType
            {
                Japan,
                Europe
            }

            /// <summary>
            /// Class <see cref="LocalSpoolSettingsModel"/>
            /// holds server spool settings - models  </summary>
            public class LocalSpoolSettingsModel
            {
                public LocalSpoolSettingsModel()
                {
                }

                /// <summary>
                /// Gets or sets a value indicating whether local spooling is enabled.
                /// </summary>
                /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
                public bool Enabled { get; set; }

                /// <summary>
                /// Gets or sets the delete timeout.
                /// </summary>
                /// <value>The delete timeout.</value>
                [JsonProperty("deleteTimeout")]
                public int DeleteHours { get; set; }

                /// <summary>
                /// Gets or sets a value indicating whether follow me is enabled.
                /// </summary>
                /// <value><c>true</c> if follow me; otherwise, <c>false</c>.</value>
                public bool FollowMe { get; set; }
            }

            /// <summary>
            /// Class <see cref="OfflineLoginSettingsModel"/>
            /// holds server option for printers supporting offline mode-login  </summary>
            public class OfflineLoginSettingsModel
            {
                public OfflineLoginSettingsModel()
                {
                }

                /// <summary>
                /// Gets or sets a value indicating whether offline login is enabled.
                /// </summary>
                /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
                public bool Enabled { get; set; }

                /// <summary>
                /// Gets or sets the delete timeout.
                /// </summary>
                /// <value>The delete timeout.</value>
                [JsonProperty("deleteTimeout")]
                public int DeleteHours { get; set; }

                /// <summary>
                /// Holds settings for updating offline storage
                /// </summary>
                [JsonProperty("sync")]
                public OfflineLoginSyncSettingsModel SyncSettings { get; set; }

                /// <summary>
                /// Class <see cref="OfflineLoginSyncSettingsModel"/>
                /// holds settings for updating offline storage  </summary>
                public class OfflineLoginSyncSettingsModel
                {
                    public OfflineLoginSyncSettingsModel()
                    {
                    }

                    /// <summary>
                    /// Gets or sets a value indicating whether this <see cref="OfflineLoginSyncSettingsModel"/> is enabled.
                    /// </summary>
                    /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
                    public bool Enabled { get; set; }

                    /// <summary>
                    /// Gets or sets the interval.
                    /// </summary>
                    /// <value>The interval.</value>
                    [JsonProperty("syncInterval")]
                    public int Interval { get; set; }
                }
            }

            public PrintersModel()
            {
            }

            /// <summary>
            /// Gets or sets a value indicating whether "Print all after login" is
            /// enabled in server configuration.
            /// </summary>
            /// <value><c>true</c> if print all activity status is enabled; otherwise, <c>false</c>.</value>
            public bool PrintAllAfterLogin { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether "Keep printing after logout"
            /// is enabled in server configuration.
            /// </summary>
            /// <value><c>true</c> if keep printing after logout; otherwise, <c>false</c>.</value>
            public bool KeepPrintingAfterLogout { get; set; }
            /// <summary>
            /// Determines if printers reports problem with FennoNo
            /// </summary>
            public bool EnableProblemReporting { get; set; }

            /// <summary>
            /// Holds server Spool settings - models
            /// </summary>
            [JsonProperty("localSpool")]
            public LocalSpoolSettingsModel LocalSpoolSettings { get; set; }

            /// <summary>
            /// Holds server Offline login settings for printers supporting offline mode
            /// </summary>
            [JsonProperty("offlineLogin")]
            public OfflineLoginSettingsModel OfflineLoginSettings { get; set; }
        }

        /// <summary>
        /// FTP service switch and the port it listens on.
        /// </summary>
        public class FtpModel
        {
            public FtpModel()
            {
            }

            public bool Enabled { get; set; }
            public int Port { get; set; }
        }

        public ServerConfigModel()
        {
        }

        public string Version { get; set; }
        public string AdminEmail { get; set; }
        public LocaleModel Locale { get; set; }
        public NetworkModel Network { get; set; }
        public List<string> SupportedFormats { get; set; }
        public PersonalizationModel Personalization { get; set; }
        public SJMModel Sjm { get; set; }
        public QuotaModel Quota { get; set; }
        public CreditModel Credit { get; set; }
        public ProjectsModel Projects { get; set; }
        public PrintersModel Printers { get; set; }
        public FtpModel Ftp { get; set; }
        public MobileModel Mobile { get; set; }
        public AccountingModel Accounting { get; set; }
    }
}
