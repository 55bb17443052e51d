/*
 * Checks the sign-in state kept in a cookie on a real listener request, and the HMAC token handler
 * behind it. The token tests cover a round trip, rejection of altered tokens and rejection of
 * expired ones.
 */
using ADFS_Plugin.Exceptions;
using ADFS_Plugin.MFA;
using ADFS_Plugin.Settings;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class StateCookieTests
    {
        /// <summary>
        /// Provides the session key and a 60-second cookie lifetime to the state factory.
        /// </summary>
        private class Settings : ISettingsProvider
        {
            public ApplicationSettings LoadSettings()
            {
                return new ApplicationSettings { SessionSecretKey = "session-key", AuthCookieLifeDurationSec = 60 };
            }
        }

        private static HMACSha256AuthenticationTokenHandler Handler(long lifeTimeInSeconds)
        {
            // A negative lifetime makes a freshly made token already out of date.
            return new HMACSha256AuthenticationTokenHandler { Key = "session-key", TokenLifeTimeManager = new TokenLifeTimeManager { TokenLifeTimeInSeconds = lifeTimeInSeconds } };
        }

        /// <summary>
        /// A real listener request, as the state is made from one.
        /// </summary>
        private static HttpListenerRequest Request()
        {
            // Binding port 0 lets the system pick a free port; the socket is released so that
            // HttpListener can take it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var pending = listener.GetContextAsync();
            // The request is sent from another task because GetContextAsync waits for it. Client
            // errors are ignored, since only the server-side request is kept.
            Task.Run(() => { try { new WebClient().DownloadString("http://127.0.0.1:" + port + "/"); } catch (WebException) { } });
            // Blocks until the request has arrived.
            var context = pending.Result;
            context.Response.Close();
            listener.Stop();
            return context.Request;
        }

        [Fact]
        public void StateIsSetCheckedAndLoggedOut()
        {
            var request = Request();
            var factory = new CookieBasedRublonStateFactory { CookieName = "rublon", SettingsProvider = new Settings() };
            var state = factory.Create(request, "alice@example.com");
            Assert.False(state.IsAuthenticatedWithRublon());
            state.SetAuthenticatedWithRublon();
            Assert.True(state.IsAuthenticatedWithRublon());
            // A new state for a different user on the same request is not authenticated, so the
            // state is tied to the user name.
            Assert.False(factory.Create(request, "bob@example.com").IsAuthenticatedWithRublon());
            state.LogOutFromRublon();
            // Logging out marks the cookie in the request's own collection as expired.
            Assert.True(request.Cookies["rublon"].Expired);
        }

        [Fact]
        public void TokenRoundTripsAndRefusesAlterationAndExpiry()
        {
            // The payload contains a pipe, and it still comes back intact.
            var token = Handler(60).CreateTokenForPayload("host|rublon");
            Assert.Equal("host|rublon", Handler(60).GetPayload(token));
            // Altering the token at either end, by a leading character or an appended field, makes
            // it invalid.
            Assert.Throws<InvalidTokenException>(() => Handler(60).GetPayload("x" + token));
            Assert.Throws<InvalidTokenException>(() => Handler(60).GetPayload(token + "|more"));
            // A token past its lifetime raises ExpiredTokenException, which is distinct from
            // InvalidTokenException.
            Assert.Throws<ExpiredTokenException>(() => Handler(-5).GetPayload(token));
        }
    }
}
