/*
 * Reads and writes the Windows registry form of the settings, kept in a Settings key under
 * Software or directly under the hive. Loading takes the HKLM values as a required base and lets
 * each value present under the HKCU key override it, then reads the HKCU Login subkey as the
 * user's credentials. The user credentials are written to and removed from that Login subkey, with
 * password and PIN protected for the current Windows user. Registry failures are logged here and
 * reach callers as null settings or no change.
 */
using System;
using System.Security.Cryptography;
using log4net;
using Microsoft.Win32;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Library
{
    public static class UniversalSettingsExtensions
    {
        #region String definitions for Smart Job Manager settings from Advanced Setting Windows Forms

        /// <summary>
        /// Value names shared with UniversalSettings.StoreInRegistry, which writes them.
        /// </summary>
        private const string ServerAddress = "ServerAddress";
        private const string ServerPort = "ServerPort";
        private const string ServerSSL = "ServerSSL";
        private const string AuthenticationType = "AuthenticationType";
        private const string LoginType = "LoginType";
        private const string RememberMe = "RememberMe";
        private const string AlterServer = "AlterServer";
        private const string AlterServerCsvFile = "AlterServerCsvFile";

        #endregion

        #region  private variables

        /// <summary>
        /// Set by the first load, so the key-presence lines are logged once per process.
        /// </summary>
        private static bool _logFirstApproach;

        private static ILog _log;
        private static readonly object _logLocker = new object();

        #endregion

        #region private logger

        private static ILog Logger
        {
            get
            {
                // The lock makes concurrent first reads create a single logger.
                lock (_logLocker)
                {
                    if (_log == null)
                    {
                        _log = LogManager.GetLogger(typeof(UniversalSettingsExtensions));
                    }
                    return _log;
                }
            }
        }

        #endregion

        public static void DeleteUserWindowsSettings()
        {
            var logger = Logger;
            logger.Debug("Deleting user settings on the registry");

            try
            {
                // HKCU is priority
                using var settingsHkcu = GetSettings(Registry.CurrentUser);
                if (settingsHkcu != null)
                {
                    // GetSettings opens the key read-only. Reopening the same key with an empty
                    // path and write access gives DeleteSubKeyTree what it needs, and false makes
                    // a missing Login key no error.
                    using (var userHkcu = settingsHkcu.OpenSubKey(@"", true))
                    {
                        userHkcu?.DeleteSubKeyTree("Login", false);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so callers cannot tell whether the Login key
                // was removed.
                logger.Error(e);
            }
        }

        public static void StoreUserWindowsRegisterSettings(AuthInfo info)
        {
            var logger = Logger;
            var sysVer = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
            logger.Debug("Updating user settings on the registry");
            logger.Debug("operation system version: " + sysVer);
            try
            {
                GetSettings(Registry.CurrentUser)?.Dispose();

                // CreateSubKey builds the whole Software path when missing, so the next
                // GetSettings finds this key first. Null fields are stored as empty strings, and
                // an empty password or PIN is still encrypted.
                using (var userHkcu = Registry.CurrentUser?.CreateSubKey($@"Software\{Constants.Branding}\Smart Job Manager\Settings\Login", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // The password and PIN are kept protected for this user (read in Overlap).
                    userHkcu.SetValue("username", info.User ?? string.Empty);
                    userHkcu.SetValue("pwd", (info.Pwd ?? string.Empty).Encrypt(UniversalSettings.Entropy, DataProtectionScope.CurrentUser));
                    userHkcu.SetValue("pin", (info.Pin ?? string.Empty).Encrypt(UniversalSettings.Entropy, DataProtectionScope.CurrentUser));
                    userHkcu.SetValue("card", info.Card ?? string.Empty);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        public static UniversalSettings LoadWindowsRegisterSettings()
        {
            UniversalSettings us = null;
            var logger = Logger;

            // log just first time
            var logMessages = !_logFirstApproach;
            if (!_logFirstApproach)
            {
                _logFirstApproach = true;
            }

            var sysVer = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
            logger.Debug("operation system version: " + sysVer);

            try
            {
                var localMachine = Registry.LocalMachine;
                var currentUser = Registry.CurrentUser;

                LogIfTrue("hklm", localMachine, logMessages);
                LogIfTrue("hkcu", currentUser, logMessages);

                // HKLM and HKCU
                using (var settingsHkcu = GetSettings(currentUser))
                using (var settingsHklm = GetSettings(localMachine))
                {
                    LogIfTrue("currentUser", settingsHkcu, logMessages);
                    LogIfTrue("localMachine", settingsHklm, logMessages);

                    // Missing HKLM settings give null here and the method returns null. An empty
                    // address or a non-numeric number makes ToUniversalSettings throw, which the
                    // catch below turns into a logged null.
                    var usMachine = settingsHklm.ToUniversalSettings(); // base for universal settings
                    if (usMachine == null)
                    {
                        return null;
                    }
                    // A missing HKCU key leaves the machine values unchanged, since Overlap reads
                    // nothing from a null key.
                    us = usMachine.Overlap(settingsHkcu);

                }
            }
            catch (Exception e)
            {
                // A failure before Overlap returns leaves us null, so partial settings are not
                // returned.
                logger.Error("Error on load settings.", e);
            }
            return us;
        }

        private static void LogIfTrue(string message, RegistryKey key, bool allowLog)
        {
            if (allowLog)
            {
                var isNullString = GetIsNullString(key);
                Logger.Debug(message + ": " + isNullString);
            }
        }

        private static string GetIsNullString(RegistryKey key)
        {
            return key == null ? "null" : "not null";
        }

        private static RegistryKey GetSettings(RegistryKey baseKey)
        {
            var softwareRootPath = $@"Software\{Constants.Branding}\Smart Job Manager\Settings";
            var rootPath = $@"{Constants.Branding}\Smart Job Manager\Settings";
            Logger.Debug(softwareRootPath);
            Logger.Debug(rootPath);
            // The key is opened read-only. The Software path wins, and the path directly under the
            // hive is tried only when it is absent. The caller disposes the key, and null means
            // neither path exists.
            var settings = baseKey.OpenSubKey(softwareRootPath);
            if (settings == null)
            {
                settings = baseKey.OpenSubKey(rootPath);
            }
            return settings;
        }

        public static UniversalSettings ToUniversalSettings(this RegistryKey settReg)
        {
            if (settReg == null)
            {
                return null;
            }

            // An empty address is rejected outright. A missing numeric value fails in int.Parse,
            // and a value stored as a DWORD fails the string cast.
            if (string.IsNullOrEmpty((string)settReg.GetValue(ServerAddress)))
            {
                throw new NullReferenceException("serverAddress value");
            }

            // Example: "ServerPort" = "8443" becomes 8443, while LoginType and AlterServerCsvFile
            // may stay null.
            var us = new UniversalSettings
            {
                SetupFennoNoAddress = (string)settReg.GetValue(ServerAddress),
                SetupPort = int.Parse((string)settReg.GetValue(ServerPort)),
                SetupSsl = int.Parse((string)settReg.GetValue(ServerSSL)),
                SetupAuthenticationType = int.Parse((string)settReg.GetValue(AuthenticationType)),
                SetupLoginType = (string)settReg.GetValue(LoginType),
                RememberMe = int.Parse((string)settReg.GetValue(RememberMe)),
                AlterServer = int.Parse((string)settReg.GetValue(AlterServer)),
                AlterServerCsvFile = (string)settReg.GetValue(AlterServerCsvFile)
            };
            return us;
        }

        public static UniversalSettings Overlap(this UniversalSettings us, RegistryKey registerBaseKey)
        {
            // Each value replaces the base one only when it is present in this key, and the
            // instance is changed in place and returned. Example: an HKCU key holding only
            // ServerPort "9000" moves the port to 9000 and keeps every other machine value.
            if (registerBaseKey.TryGetRegistryValue<string>(ServerAddress, out var value))
            {
                us.SetupFennoNoAddress = value;
            }

            if (registerBaseKey.TryGetRegistryValue<int>(ServerPort, out var intValue))
            {
                us.SetupPort = intValue;
            }

            if (registerBaseKey.TryGetRegistryValue<int>(ServerSSL, out intValue))
            {
                us.SetupSsl = intValue;
            }

            if (registerBaseKey.TryGetRegistryValue<int>(AuthenticationType, out intValue))
            {
                us.SetupAuthenticationType = intValue;
            }

            if (registerBaseKey.TryGetRegistryValue<string>(LoginType, out value))
            {
                us.SetupLoginType = value;
            }

            if (registerBaseKey.TryGetRegistryValue<int>(RememberMe, out intValue))
            {
                us.RememberMe = intValue;
            }

            if (registerBaseKey.TryGetRegistryValue<int>(AlterServer, out intValue))
            {
                us.AlterServer = intValue;
            }

            if (registerBaseKey.TryGetRegistryValue<string>(AlterServerCsvFile, out value))
            {
                us.AlterServerCsvFile = value;
            }

            // login

            using (var userReg = registerBaseKey?.OpenSubKey("Login"))
            {
                // An existing Login key always yields an AuthInfo, even when the key holds no
                // values.
                if (userReg != null)
                {
                    us.UserAuthInfo = new AuthInfo();

                    if (userReg.TryGetRegistryValue<string>("card", out value))
                    {
                        us.UserAuthInfo.Card = value;
                    }
                    if (userReg.TryGetRegistryValue<string>("pin", out value))
                    {
                        us.UserAuthInfo.Pin = DecryptForUser(value);
                    }
                    if (userReg.TryGetRegistryValue<string>("pwd", out value))
                    {
                        us.UserAuthInfo.Pwd = DecryptForUser(value);
                    }
                    if (userReg.TryGetRegistryValue<string>("username", out value))
                    {
                        us.UserAuthInfo.User = value;
                    }
                }
            }

            return us;
        }

        /// <summary>
        /// A password or PIN that does not decrypt for this user, such as one stored in plain
        /// text, counts as not stored.
        /// </summary>
        private static string DecryptForUser(string value)
        {
            // Only these two exceptions map to null. Any other propagates, and inside
            // LoadWindowsRegisterSettings it makes the whole load return null.
            try
            {
                return value.Decrypt(UniversalSettings.Entropy, DataProtectionScope.CurrentUser);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return null;
            }
        }

        private static bool TryGetRegistryValue<T>(this RegistryKey settReg, string key, out T value)
        {
            value = default(T);
            // A null key or a missing value gives false with default(T). A string value must be
            // stored as a string, and an int is parsed from its string, so "abc" throws a
            // FormatException out of the whole load.
            var regValue = settReg?.GetValue(key);

            if (regValue == null)
            {
                return false;
            }
            else if (typeof(T) == typeof(string))
            {
                value = (T)regValue;
            }
            else if (typeof(T) == typeof(int))
            {
                // The dynamic cast lets the parsed int be assigned to T at run time.
                value = (dynamic)int.Parse((string)regValue);
            }
            else
            {
                throw new InvalidCastException($"unexpected type of generic method: {typeof(T)}");
            }
            return true;
        }


    }
}
