using System;

namespace ADFS_Plugin.Settings
{
    /// <summary>
    /// Holds the plugin's configuration as read by a settings provider. It covers Rublon
    /// credentials, API server, fail mode, timeouts, cookie lifetime, session key and proxy
    /// details.
    /// </summary>
    public class ApplicationSettings
    {
        public ApplicationSettings()
        {
        }
        public string SystemToken { get; set; }
        public string SecretKey { get; set; }
        public bool BlockWhenAuthenticationFails { get; set; }
        public string ApiUrl { get; set; }
        public bool DebugRublonRequests { get; set; }
        public string RublonAuthPath { get; internal set; }
        public bool SendUPNAsUserName { get; set; }
        /// <summary>
        /// 600000 ms is 10 minutes.
        /// </summary>
        public int MaxWaitTimeForRublonAuthenticationMs { get; set; } = 600000; //value in milliseconds
        /// <summary>
        /// 28800 seconds, matching the token lifetime default.
        /// </summary>
        public int AuthCookieLifeDurationSec { get; set; } = (int)TimeSpan.FromHours(8).TotalSeconds;

        public string SessionSecretKey { get; internal set; }

        public string SecretStorageKey { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public int ProxyMode { get; set; } = 0;
        public bool IsAdapterConfigured()
        {
            // Both credentials must contain non-whitespace text; either one blank means not
            // configured.
            return !string.IsNullOrWhiteSpace(SystemToken) && !string.IsNullOrWhiteSpace(SecretKey);
        }

        public override string ToString()
        {
            // Reports only the listed fields, with absent strings shown as "null".
            return $"Block when auth fails: {BlockWhenAuthenticationFails},  api Url: {ApiUrl ?? "null"},system token {SystemToken ?? "null"}, debug Rublon requests {DebugRublonRequests}, sendUPN: {SendUPNAsUserName}, maxRequestTimeout: {MaxWaitTimeForRublonAuthenticationMs}ms";
        }
    }
}
