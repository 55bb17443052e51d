using Microsoft.Win32;
using System;
using System.Linq;

namespace ADFS_Plugin.Settings
{
    /// <summary>
    /// Loads ApplicationSettings from two HKLM registry keys: the plugin key at BaseRegistryPath
    /// and a fixed proxy key. Each value name is matched regardless of case. Missing keys or values
    /// leave defaults in place, and most parse failures fall back to a default rather than
    /// throwing. A fresh settings object is built on every call, so callers always see current
    /// registry contents.
    /// </summary>
    public class WindowsRegistryBasedSettingsProvider : ISettingsProvider
    {
        public static string proxyRegistry = @"SOFTWARE\Rublon\RublonProxySettings";
        public string baseRegistryPath;
        /// <summary>
        /// Must be set before LoadSettings; it names the subkey under HKLM.
        /// </summary>
        public string BaseRegistryPath { get => baseRegistryPath; set => baseRegistryPath = value; }

        private string GetActualSettingName(RegistryKey keyHandle, string baseSettingName)
        {
            // Returns the stored name of the first value equal to baseSettingName ignoring case,
            // or null when none matches.
            return keyHandle.GetValueNames().ToList()
                .Where(x => x.ToLower() == baseSettingName.ToLower())
                .FirstOrDefault();
        }

        public ApplicationSettings LoadSettings()
        {
            // Credentials start as empty strings, so an absent plugin key leaves them empty
            // instead of null and IsAdapterConfigured reports false.
            ApplicationSettings settings = new ApplicationSettings() {
                SystemToken = "",
                SecretKey = "",
                ApiUrl = "",
            };
            // The plugin key and the proxy key are optional and independent; either can be absent.
            using (var key = Registry.LocalMachine.OpenSubKey(BaseRegistryPath))
            {

                if (key != null)
                {

                    settings.SystemToken = key.GetValue(GetActualSettingName(key, "SystemToken"), "").ToString();
                    settings.SecretKey = key.GetValue(GetActualSettingName(key, "SecretKey"), "").ToString();
                    settings.BlockWhenAuthenticationFails = ParseFailMode(key.GetValue(GetActualSettingName(key, "FailMode"), "").ToString());
                    // Unlike the other values, this one has a built-in fallback server address,
                    // used when the lookup finds nothing.
                    settings.ApiUrl = key.GetValue(GetActualSettingName(key, "RublonApiServer"), "https://staging-core.rublon.net").ToString();
                    settings.DebugRublonRequests = ParseDebugRublonRequest(key.GetValue(GetActualSettingName(key, "DebugRublonRequests"), "").ToString());
                    settings.RublonAuthPath = key.GetValue(GetActualSettingName(key, "rublonAuthAppPath"), "").ToString();
                    settings.SendUPNAsUserName = GetSendUPNAsUsernameSetting(key);
                    // The current defaults are passed in, so any parse failure keeps them.
                    settings.MaxWaitTimeForRublonAuthenticationMs = GetMaxRequestTimeout(key, settings.MaxWaitTimeForRublonAuthenticationMs);
                    settings.AuthCookieLifeDurationSec = GetCookieLifeDuration(key, settings.AuthCookieLifeDurationSec);
                    settings.SessionSecretKey = GetSecretSessionKey(key);
                    settings.SecretStorageKey = GetSecretStorageKey(key);
                    // Read by its exact name, unlike the other values, with 0 when it is absent.
                    settings.ProxyMode = (int)key.GetValue("ProxyMode", 0);
                }
            }
            using (var key = Registry.LocalMachine.OpenSubKey(proxyRegistry))
            {

                if (key != null)
                {
                    settings.ProxyHost = key.GetValue(GetActualSettingName(key, "ProxyHost"), "").ToString();
                    // The cast expects an integer-typed registry value.
                    settings.ProxyPort = (int)key.GetValue(GetActualSettingName(key, "ProxyPort"), 0);
                    settings.ProxyUser = key.GetValue(GetActualSettingName(key, "ProxyUsername"), "").ToString();
                    settings.ProxyPassword = key.GetValue(GetActualSettingName(key, "ProxyPassword"), "").ToString();
                }
            }

            return settings;
        }

        private string GetSecretStorageKey(RegistryKey keyHandle)
        {
            string secretStorageKeySettingName = "secretStorageKey";
            string actualSettingName = GetActualSettingName(keyHandle, secretStorageKeySettingName);
            return (string)keyHandle.GetValue(actualSettingName, "");
        }
        private string GetSecretSessionKey(RegistryKey keyHandle)
        {
            string sessionSecretKeySettingName = "secretSessionKey";
            string actualSettingName = GetActualSettingName(keyHandle, sessionSecretKeySettingName);
            return (string) keyHandle.GetValue(actualSettingName, "");
        }

        private int GetMaxRequestTimeout(RegistryKey keyHandle,int defaultValue)
        {
            try
            {
                // Convert.ToString turns a missing value into an empty string, which then fails to
                // parse and yields the default.
                return ParseMaxRequestTimeout(Convert.ToString(keyHandle.GetValue(GetActualSettingName(keyHandle, "maxRublonAuthWaitTime"))), defaultValue);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        internal static int ParseMaxRequestTimeout(string value, int defaultValue)
        {
            // Zero, negative or non-numeric input yields defaultValue.
            if (!long.TryParse(value, out long maxAuthTime) || maxAuthTime <= 0)
            {
                return defaultValue;
            }

            // Seconds become milliseconds, capped at 600 s: 30 gives 30000, 900 gives 600000.
            return (int) Math.Min(maxAuthTime, 600) * 1000; //max 10 minutes
        }

        private int GetCookieLifeDuration(RegistryKey keyHandle, int defaultValue)
        {
            try
            {
                // A missing value or text that is not an unsigned number throws here and returns
                // defaultValue; "3600" gives 3600.
                return (int)uint.Parse(keyHandle.GetValue(GetActualSettingName(keyHandle, "authCookieLifeDuration")).ToString());
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private bool GetSendUPNAsUsernameSetting(RegistryKey keyHandle)
        {
            // Only an integer value of exactly 1 turns the option on; 0, 2 or absence all mean
            // off.
            int sendUpnSettingValue = (int) keyHandle.GetValue(GetActualSettingName(keyHandle, "sendUPN"), 0);
            if (sendUpnSettingValue == 1)
            {
                return true;
            }

            return false;
        }

        private bool ParseDebugRublonRequest(string v)
        {
            return ParseBoolean(v);
        }

        private bool ParseBoolean(string v, bool defaultValue = false)
        {
            // bool.TryParse accepts "true" or "false" in any case; anything else, including empty,
            // gives false.
            var result = bool.TryParse(v, out bool parsedValue);
            if (result)
            {
                return parsedValue;
            }
            return false;
        }

        private bool ParseFailMode(string failMode)
        {

            // Case-insensitive: "deny" and "secure" block on failure, while "bypass", "safe",
            // empty or unknown text do not.
            switch (failMode.ToLower())
            {
                case "bypass":
                    return false;

                case "safe":
                    return false;


                case "deny":
                    return true;

                case "secure":
                    return true;


                default:
                    return false;

            }
        }

    }
}
