/*
 * Builds a cookie-backed sign-in state for one request and account. It reloads settings on every
 * call, so changed registry values apply to the next request. The session secret key signs the
 * cookie, and AuthCookieLifeDurationSec limits its age. CookieName and SettingsProvider must be
 * set before Create is called.
 */
using ADFS_Plugin.MFA.Interfaces;
using ADFS_Plugin.Settings;
using log4net;
using System.Net;

namespace ADFS_Plugin.MFA
{
    public class CookieBasedRublonStateFactory:IRublonStateFactory
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CookieBasedRublonStateFactory));
        public string CookieName { get; set; }

        public ISettingsProvider SettingsProvider { get; set; }

        public IRublonState Create(HttpListenerRequest listenerRequest, string userName)
        {
            log.Debug("Creating rublon state");
            ApplicationSettings settings = SettingsProvider.LoadSettings();
            log.DebugFormat("Settings: {0}", settings.ToString());
            // Whatever CookieName holds here replaces the state's own default name, including
            // null.
            var cookieBasedState = new CookieBasedState(listenerRequest)
            {
                CookieName = CookieName,
                UserName = userName
            };
            log.DebugFormat("Creating token handler, auth token life time: {0}s", settings.AuthCookieLifeDurationSec);
            // A new token handler and lifetime manager are built per state, so nothing signed is
            // shared between requests apart from the key text.
            cookieBasedState.AuthenticationTokenHandler = new HMACSha256AuthenticationTokenHandler()
            {
                Key = settings.SessionSecretKey,
                TokenLifeTimeManager = new TokenLifeTimeManager()
                {
                    TokenLifeTimeInSeconds = settings.AuthCookieLifeDurationSec
                }
            };

            return cookieBasedState;
        }
    }
}
