using ADFS_Plugin.Exceptions;
using ADFS_Plugin.MFA.Interfaces;
using log4net;
using System;
using System.Net;
using System.Reflection;

namespace ADFS_Plugin.MFA
{
    /// <summary>
    /// Tracks whether a request has already passed Rublon, using a signed cookie. The cookie value
    /// is a token produced by AuthenticationTokenHandler over the payload "host|cookieName|user".
    /// Checking it rebuilds that payload from the current request and compares it with the token's
    /// verified payload. A cookie therefore counts only for the same host name, cookie name and
    /// account, and only while the handler accepts its age. AuthenticationTokenHandler must be
    /// assigned before any method other than LogOutFromRublon is used.
    /// </summary>
    public class CookieBasedState : IRublonState
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static readonly string DEFAULT_COOKIE_NAME = "rublon";
        private HttpListenerRequest listenerRequest;

        public IAuthenticationTokenHandler AuthenticationTokenHandler { get; set; }

        public string CookieName { get; set; } = DEFAULT_COOKIE_NAME;

        /// <summary>
        /// The account that signs in; it is part of the token, so a cookie holds for that account alone.
        /// </summary>
        public string UserName { get; set; }

        public CookieBasedState(HttpListenerRequest listenerRequest)
        {
            this.listenerRequest = listenerRequest;
        }

        public bool IsAuthenticatedWithRublon()
        {
            try
            {
                log.DebugFormat("Checking cookie with name: {0}", CookieName);

                Cookie rublonCookie = listenerRequest.Cookies[CookieName];
                if (rublonCookie == null)
                {
                    log.DebugFormat("Cookie not found");
                    return false;
                }
                
                string cookieVal = rublonCookie.Value;
                // GetPayload throws on a bad signature, a malformed token or an expired timestamp,
                // and the catch below turns each case into false.
                String actual = AuthenticationTokenHandler.GetPayload(cookieVal);
                string expected = CreateTokenPayload();
                // Ordinal comparison: for example, "hostA|rublon|alice" does not match a token
                // issued for "hostA|rublon|bob".
                return  string.Equals(actual, expected);
            }
            catch (Exception ex)
            {
                log.Debug("The following error occurred while checking cookie content: ", ex);
            }

            return false;
        }

        public void LogOutFromRublon()
        {

            log.Debug("Unregistering cookie by setting expire date");
            Cookie rublonCookie = listenerRequest.Cookies[CookieName];
            if (rublonCookie != null)
            {
                // Only the Expires field of the cookie in the request's collection changes; a
                // missing cookie leaves nothing to do.
                rublonCookie.Expires = DateTime.Now.AddDays(-10);
            }
        }

        public void SetAuthenticatedWithRublon()
        {

            log.Debug("Creating cookie");
            Cookie rublonCookie = CreateCookie();
            // The new cookie goes into the request's own cookie collection.
            listenerRequest.Cookies.Add(rublonCookie);
        }

        private Cookie CreateCookie()
        {
            string tokenPayload = CreateTokenPayload();
            var cookieValue = AuthenticationTokenHandler.CreateTokenForPayload(tokenPayload);
            // Secure and HttpOnly are fixed here for every issued cookie.
            return new Cookie(CookieName, cookieValue) {
                Secure = true,
                HttpOnly = true,
            };
        }

        private string CreateTokenPayload()
        {
            // The '|' signs inside it do not clash with the token delimiter, since the handler
            // base64-encodes the payload before joining parts.
            return listenerRequest.UserHostName + "|" + CookieName + "|" + UserName;
        }

        public void SetBypassedByRublon()
        {
            // Issues the same cookie as SetAuthenticatedWithRublon, so a bypassed sign-in is later
            // treated as authenticated.
            Cookie rublonCookie = CreateCookie();
            listenerRequest.Cookies.Add(rublonCookie);
        }
    }
}
