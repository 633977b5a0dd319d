/*
 * Exposes the client's configuration as static properties backed by one settings instance that is
 * loaded on first read. On Windows the instance comes from the registry through
 * UniversalSettingsExtensions and the API key and secret from an encrypted file under local
 * application data; on Mac they come from JSON files in the system and user preferences. Derived
 * properties pick between the setup values and SelectedServerInfo, map integer flags to booleans,
 * and report Null or defaults while nothing is loaded. StoreInRegistry saves an instance to HKLM,
 * and the API key, secret and user credentials have their own save and reset methods.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using System;
using System.IO;

namespace FennoNo.SmartJobManager.Library
{
    public class UniversalSettings
    {
        #region Private static variables

        // Byte array for encryption
        public static readonly byte[] Entropy = { 0, 0, 0, 0, 0, 0 };

        private static readonly ILog log = LogManager.GetLogger(typeof(UniversalSettings));

        #endregion

        /// <summary>
        /// The single loaded instance; it stays null while loading fails, and every read through
        /// loadedSettings then tries loading again.
        /// </summary>
        [JsonIgnore]
        private static UniversalSettings _loadedSettings;


        public string SetupFennoNoAddress { get; set; }
        public int SetupPort { get; set; }
        /// <summary>
        /// SetupSsl, RememberMe and AlterServer are integer flags: any nonzero value reads as true
        /// in the static properties.
        /// </summary>
        public int SetupSsl { get; set; }
        public string SetupLoginType { get; set; }
        /// <summary>
        /// Cast to AuthenticationModes, so 0 is UserList, 1 Authentication, 2 MachineSession and 3
        /// Null.
        /// </summary>
        public int SetupAuthenticationType { get; set; }
        public int RememberMe { get; set; }
        public AuthInfo UserAuthInfo { get; set; }
        public int AlterServer { get; set; }
        public string AlterServerCsvFile { get; set; }

        /// <summary>
        /// Consulted only while AlterServerInfo is true; nothing in this class sets it.
        /// </summary>
        [JsonIgnore]
        public static ServerInfo SelectedServerInfo { get; set; }

        [JsonIgnore]
        private static UniversalSettings loadedSettings
        {
            get
            {
                if (_loadedSettings == null)
                {
                    LoadSettings();
                }

                return _loadedSettings;
            }
        }

        private static void LoadSettings()
        {
            try
            {
                // Any other platform leaves the settings null, so every getter falls back to its
                // default.
                switch (Constants.CurrentPlatform)
                {
                    case Constants.Platforms.Windows:
                        LoadSettingsForWindows();
                        break;
                    case Constants.Platforms.Mac:
                        LoadSettingsForMac();
                        break;
                }

                // An empty login type becomes "p", so in Authentication mode only
                // HasAuthenticationByPin is true.
                if (_loadedSettings != null && String.IsNullOrEmpty(_loadedSettings.SetupLoginType))
                {
                    _loadedSettings.SetupLoginType = "p";
                }
            }
            catch (Exception e)
            {
                // If reading the key file fails after the settings were assigned, for example when
                // the decrypted text has no ':', the settings are kept but the "p" default above
                // is skipped.
                log.Error("Error on load settings.", e);
            }
        }

        private static void LoadSettingsForWindows()
        {
            // Null when the HKLM settings key is missing or invalid; that method logs its own
            // errors.
            _loadedSettings = UniversalSettingsExtensions.LoadWindowsRegisterSettings();
            LoadApiKeyAndSecretForWindows();
        }

        private static void LoadSettingsForMac()
        {
            // The preferences file is parsed as JSON into the instance properties.
            _loadedSettings = JsonConvert.DeserializeObject<UniversalSettings>(File.ReadAllText(Path.Combine("/Library/Preferences", "com.fennono.smart-job-manager.setupsettings.plist")));
            LoadApiKeyAndSecretForMac();
            LoadUserAuthInfoForMac();
        }

        public static string FennoNoAddress
        {
            get
            {
                // Example: with AlterServer 1 and a selected host "srv2" this returns "srv2"; with
                // AlterServer 0, or no selected host, it returns the setup address.
                if (!AlterServerInfo || SelectedServerInfo?.Host == null)
                {
                    return loadedSettings?.SetupFennoNoAddress;
                }

                return SelectedServerInfo.Host;
            }
        }

        public static int Port
        {
            get
            {
                // The port is chosen apart from the host, so a selected server with port 0 pairs
                // its host with the setup port. 0 is returned when nothing is loaded.
                if (!AlterServerInfo || SelectedServerInfo == null || SelectedServerInfo.Port == 0)
                {
                    return loadedSettings?.SetupPort ?? 0;
                }

                return SelectedServerInfo.Port;
            }
        }

        /// <summary>
        /// With nothing loaded the nullable int boxes to null and Convert.ToBoolean gives false;
        /// AlterServerInfo and RememberMeOption behave the same way.
        /// </summary>
        public static bool Ssl => Convert.ToBoolean(loadedSettings?.SetupSsl);

        public static string ApiKey { get; private set; }

        public static string ApiSecret { get; private set; }

        /// <summary>
        /// True while no API key and secret are stored; the next token request then registers
        /// this client first and clears it.
        /// </summary>
        public static bool NeedsConversionToScKey { get; set; }

        public static bool IsAuthenticating { get; set; }

        public static bool AlterServerInfo => Convert.ToBoolean(loadedSettings?.AlterServer);
        public static string AlterServerInfoCsvFile => loadedSettings?.AlterServerCsvFile;

        public enum AuthenticationModes
        {
            UserList,
            Authentication,
            MachineSession,
            Null
        }

        public static AuthenticationModes AuthenticationType
        {
            get
            {
                // Null covers both the case where nothing is loaded and a stored value of 3.
                return loadedSettings == null
                    ? AuthenticationModes.Null
                    : (AuthenticationModes) loadedSettings.SetupAuthenticationType;
            }
        }

        public static bool HasAuthenticationByPin => VerifyAuthenticationType("p");

        public static bool HasAuthenticationByUserAndPassword => VerifyAuthenticationType("u");

        public static bool HasAuthenticationByCard => VerifyAuthenticationType("c");

        public static bool RememberMeOption => Convert.ToBoolean(loadedSettings?.RememberMe);


        private static bool VerifyAuthenticationType(string typeToVerify)
        {
            // Example: login type "pu" in Authentication mode makes PIN and user/password true and
            // card false; in any other mode all three are false.
            return loadedSettings != null
                   && loadedSettings.SetupAuthenticationType == (int)AuthenticationModes.Authentication
                   && loadedSettings.SetupLoginType.Contains(typeToVerify);
        }


        /// <summary>
        /// Where Windows keeps the API key and secret, protected for the machine.
        /// </summary>
        private static string WindowsApiKeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            @"SmartJobManager", "SmartJobManager.dat");

        private static void LoadApiKeyAndSecretForWindows()
        {
            var filePath = WindowsApiKeyFile;

            // A missing key file flags the client for registration. Otherwise the decrypted text
            // must read "key:secret": "abc:xyz" gives key "abc" and secret "xyz", and anything
            // after a second ':' is dropped.
            NeedsConversionToScKey = !File.Exists(filePath);
            if (File.Exists(filePath))
            {

                var tmp = CryptoExtensions.Decrypt(File.ReadAllText(filePath), Entropy).Split(':');
                ApiKey = tmp[0];
                ApiSecret = tmp[1];
            }
        }

        private static void LoadApiKeyAndSecretForMac()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            var filePath = Path.Combine(path, "com.fennono.smart-job-manager.credentials.plist");

            NeedsConversionToScKey = !File.Exists(filePath);
            if (File.Exists(filePath))
            {
                // Same "key:secret" layout as on Windows, but AES-encrypted in the user's profile.
                var tmp = AesCryptoExtensions.DecryptAes(File.ReadAllText(filePath), Entropy).Split(':');
                ApiKey = tmp[0];
                ApiSecret = tmp[1];
            }
        }

        private static void LoadUserAuthInfoForMac()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            var filePath = Path.Combine(path, "com.fennono.smart-job-manager.usersettings.plist");

            if (File.Exists(filePath))
            {
                // Credentials are skipped in MachineSession mode. A stored password and PIN are
                // decrypted, and absent ones stay null.
                if (_loadedSettings != null && _loadedSettings.SetupAuthenticationType != (int)AuthenticationModes.MachineSession)
                {
                    var authenticationInfo = JsonConvert.DeserializeObject<AuthInfo>(File.ReadAllText(filePath));
                    authenticationInfo.Pwd = authenticationInfo.Pwd == null ? null : AesCryptoExtensions.DecryptAes(authenticationInfo.Pwd, Entropy);
                    authenticationInfo.Pin = authenticationInfo.Pin == null ? null : AesCryptoExtensions.DecryptAes(authenticationInfo.Pin, Entropy);
                    _loadedSettings.UserAuthInfo = authenticationInfo;
                }
            }
        }

        public static bool HasUserAuthenticationInfo
        {
            get
            {
                // With no credentials loaded, this reloads them first. On Windows the whole
                // instance is replaced from the registry, picking up a Login key written since; on
                // Mac only the user file is read again. If the Windows reload returns null, the
                // read below runs a full LoadSettings.
                if (loadedSettings?.UserAuthInfo == null)
                {
                    if (Constants.CurrentPlatform == Constants.Platforms.Windows)
                    {
                        _loadedSettings = UniversalSettingsExtensions.LoadWindowsRegisterSettings();
                    }
                    else
                    {
                        LoadUserAuthInfoForMac();
                    }
                }

                return loadedSettings?.UserAuthInfo != null;
            }
        }

        /// <summary>
        /// Unlike HasUserAuthenticationInfo this does not reload; reading that property first
        /// brings in credentials stored since the last load.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        public static AuthInfo UserAuthenticationInfo => loadedSettings?.UserAuthInfo;

        public static void ResetUserAuthInfoSettings()
        {
            // Nothing is deleted unless Remember me is on and credentials exist, and this check
            // may itself reload them.
            if (RememberMeOption && HasUserAuthenticationInfo)
            {
                if (Constants.CurrentPlatform == Constants.Platforms.Windows)
                {
                    UniversalSettingsExtensions.DeleteUserWindowsSettings();
                }
                else
                {
                    var path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    var fileName = "com.fennono.smart-job-manager.usersettings.plist";

                    var filePath = Path.Combine(path, fileName);
                    // ReSharper disable once InvertIf
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                _loadedSettings.UserAuthInfo = null;
            }
        }

        public static void UpdateApiKeyAndSecret(string apiKey, string apiSecret)
        {
            // The values are kept in memory first, then saved; every platform other than Mac uses
            // the Windows file.
            ApiKey = apiKey;
            ApiSecret = apiSecret;

            if (Constants.CurrentPlatform == Constants.Platforms.Mac)
            {
                SaveApiKeyAndSecretForMac();
            }
            else
            {
                SaveApiKeyAndSecretForWindows();
            }
        }

        /// <summary>
        /// Forgets the stored API key and secret (the server no longer knows them), so that the
        /// next call registers this client again.
        /// </summary>
        public static void ResetServerSettings()
        {
            ApiKey = null;
            ApiSecret = null;
            // File.Delete does nothing when the file is absent, but throws when its folder is
            // missing.
            File.Delete(WindowsApiKeyFile);
            NeedsConversionToScKey = true;
        }

        private static void SaveApiKeyAndSecretForWindows()
        {
            var filePath = WindowsApiKeyFile;

            // Written as one encrypted "key:secret" string that overwrites any earlier file;
            // LoadApiKeyAndSecretForWindows reads it back.
            var encr = CryptoExtensions.Encrypt(ApiKey + ":" + ApiSecret, Entropy);

            File.WriteAllText(filePath, encr);
        }

        private static void SaveApiKeyAndSecretForMac()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            var filePath = Path.Combine(path, "com.fennono.smart-job-manager.credentials.plist");
            var encr = AesCryptoExtensions.EncryptAes(ApiKey + ":" + ApiSecret, Entropy);

            File.WriteAllText(filePath, encr);
        }

        #region Windows Registry saving

        public bool StoreInRegistry(ILog log)
        {
            // Returns false without writing when no log is given, and false when writing fails,
            // for example without rights to HKLM; it returns true only after a full write.
            if (log == null)
            {
                return false;
            }
            //  Call the function that writes our setup information to registry
            try
            {
                StoreInRegistry();
                log.Info("Setup finished successfully!");
            }
            catch (Exception exception)
            {
                log.Error("Setup failed!", exception);
                return false;
            }
            return true;
        }

        private void StoreInRegistry()
        {
            var key = $"Software\\{Constants.Branding}\\Smart Job Manager";
            // 1st create/open a key "Settings"

            // "Settings" key will contain:
            //  string value "ServerAddress"
            //  string value "ServerPort"
            //  string value "ServerSSL"
            //  string value "AuthenticationType"
            //  string value "LoginType"
            //  string value "RememberMe"
            //  string value "AlterServer"
            //  string value "AlterServerCsvFile"

            var settReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($"{key}\\Settings", true);
            if (settReg == null)
            {
                settReg = Microsoft.Win32.Registry.LocalMachine.CreateSubKey($"{key}\\Settings");
            }

            // Every value is stored as a string, so port 443 becomes "443", because
            // ToUniversalSettings casts each value to string and parses the numbers.
            settReg.SetValue("AuthenticationType", SetupAuthenticationType, Microsoft.Win32.RegistryValueKind.String);
            settReg.SetValue("LoginType", SetupLoginType, Microsoft.Win32.RegistryValueKind.String);
            settReg.SetValue("RememberMe", RememberMe, Microsoft.Win32.RegistryValueKind.String);

            settReg.SetValue("ServerAddress", SetupFennoNoAddress, Microsoft.Win32.RegistryValueKind.String);
            settReg.SetValue("ServerPort", SetupPort, Microsoft.Win32.RegistryValueKind.String);
            settReg.SetValue("ServerSSL", SetupSsl, Microsoft.Win32.RegistryValueKind.String);
            settReg.SetValue("AlterServer", AlterServer, Microsoft.Win32.RegistryValueKind.String);
            settReg.SetValue("AlterServerCsvFile", AlterServerCsvFile, Microsoft.Win32.RegistryValueKind.String);

            // and 2nd to current applicationKey will save current application static information
            var applicationReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key ?? "", true);

            // CreateSubKey creates missing parent keys, so the parent key opened above exists
            // here. Path is the folder of this library's assembly, and Version is the entry
            // assembly's version stored as a string.
            applicationReg.SetValue("Path", Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
            applicationReg.SetValue("Version", System.Reflection.Assembly.GetEntryAssembly().GetName().Version);

            settReg.Dispose();
            applicationReg.Dispose();
        }

        #endregion
    }
}
