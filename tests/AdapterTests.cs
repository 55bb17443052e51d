/*
 * Tests the AD FS adapter through a test harness whose fake MFA client records the transaction it
 * was asked to start and can be told to throw. Each test configures an adapter and calls Begin
 * with the address AD FS was reached at and a fresh Context, then checks which presentation comes
 * back. A confirmed sign-in takes two calls to Begin: the first starts a transaction, and the
 * second gets the service's rublonState and rublonToken appended to the callback address that
 * Start returns. After that, TryEndAuthentication must give null and a single claim. Context.Data
 * carries state between the calls, and some tests read or overwrite its RublonMfaExpires entry.
 */
using ADFS_Plugin.ADFSAdapters;
using ADFS_Plugin.Settings;
using Microsoft.IdentityServer.Web.Authentication.External;
using Rublon.Sdk.Core.Exception;
using System;
using System.Globalization;
using System.Security.Claims;
using System.Threading;
using Xunit;

namespace Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// The type of the only claim a finished sign-in must yield.
        /// </summary>
        private const string MethodClaim = "http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod";

        [Fact]
        public void MetadataNamesTheAdapterItsMethodLanguageAndIdentityClaim()
        {
            // Only language 1033 is offered, and the UPN is the required identity claim.
            var metadata = TestAdapter.Configured().Metadata;
            Assert.StartsWith("Rublon for AD FS ", metadata.AdminName);
            Assert.Equal(new[] { "http://schemas.microsoft.com/ws/2008/06/identity/authenticationmethod/unspecified" }, metadata.AuthenticationMethods);
            Assert.Equal(new[] { 1033 }, metadata.AvailableLcids);
            Assert.Equal(new[] { ClaimTypes.Upn }, metadata.IdentityClaims);
            Assert.True(metadata.RequiresIdentity);
        }

        [Fact]
        public void BeginRedirectsToTheServiceWithASignedCallbackBinding()
        {
            var adapter = TestAdapter.Configured();
            var page = adapter.Begin("https://adfs.test/adfs/ls/?client=1", new Context());
            // The form sends the browser to the webURI the fake client answered with. The callback
            // address handed to the service keeps the original query and appends the
            // rublonAdfsResume parameter.
            Assert.Contains("window.location.replace(\"https://mfa.test/confirm/1\")", Assert.IsType<ADFSPresentation>(page).GetFormHtml(1033));
            Assert.Equal(TestAdapter.User, adapter.Client.Started.Username);
            Assert.StartsWith("https://adfs.test/adfs/ls/?client=1&rublonAdfsResume=", adapter.Client.Started.CallbackUrl);
        }

        [Fact]
        public void UnconfiguredAdapterAnswersTheErrorPageAndKeepsNoState()
        {
            // An empty system token is enough to count as unconfigured, even with a secret key
            // set.
            var adapter = new TestAdapter(new ApplicationSettings { SystemToken = "", SecretKey = "secret" }, new FakeRublon());
            var context = new Context();
            Assert.IsType<ADFSErrorPresentation>(adapter.Begin("https://adfs.test/adfs/ls/", context));
            // Neither Context.Data nor the client may be touched, so no transaction is started.
            Assert.Empty(context.Data);
            Assert.Null(adapter.Client.Started);
        }

        [Fact]
        public void ConfirmedCallbackResumesToTheProgressPageAndFinishesWithTheClaim()
        {
            var adapter = TestAdapter.Configured();
            var context = new Context();
            // Appending state ok and token t1 to the address from Start imitates the service
            // sending the user back after confirming.
            var page = adapter.Begin(adapter.Start() + "&rublonState=ok&rublonToken=t1", context);
            var html = Assert.IsType<SkipPresentation>(page).GetFormHtml(1033);
            Assert.Contains("<form method=\"post\" id=\"loginForm\">", html);
            // The progress page posts back the %Context% placeholder value in a form with id
            // loginForm.
            Assert.Contains("value=\"%Context%\"", html);
            Assert.Null(adapter.TryEndAuthentication(context, null, null, out var claims));
            Assert.Equal(MethodClaim, Assert.Single(claims).Type);
            // A second finish on the same context must fail, so one confirmation completes one
            // sign-in only.
            Assert.IsType<ADFSErrorPresentation>(adapter.TryEndAuthentication(context, null, null, out claims));
        }

        [Theory]
        [InlineData("&rublonState=error&rublonToken=t1", TestAdapter.User)]
        [InlineData("&rublonState=ok&rublonToken=t1", "dave@example.com")]
        [InlineData("&rublonState=ok&rublonToken=t1&rublonState=ok", TestAdapter.User)]
        public void DeniedForeignOrAmbiguousCallbackAnswersTheErrorPage(string parameters, string user)
        {
            var adapter = TestAdapter.Configured();
            var context = new Context();
            // The cases are, in order: the user denied; the confirmed user differs from the one
            // signing in (dave); and rublonState appears twice. Each must leave Context.Data
            // empty.
            Assert.IsType<ADFSErrorPresentation>(adapter.Begin(adapter.Start() + parameters, context, user));
            Assert.Empty(context.Data);
        }

        [Fact]
        public void AlteredBindingAnswersTheErrorPage()
        {
            var adapter = TestAdapter.Configured();
            var callback = adapter.Start();
            // "rublonAdfsResume=" is 17 characters, so +20 points at the fourth character of the
            // binding's value.
            var at = callback.IndexOf("rublonAdfsResume=", StringComparison.Ordinal) + 20;
            // Swapping that character between 'A' and 'B' guarantees a change, whatever its
            // original value.
            var altered = callback.Substring(0, at) + (callback[at] == 'A' ? 'B' : 'A') + callback.Substring(at + 1);
            Assert.IsType<ADFSErrorPresentation>(adapter.Begin(altered + "&rublonState=ok&rublonToken=t1", new Context()));
        }

        [Fact]
        public void ExpiredBindingAnswersTheErrorPage()
        {
            // A 1 ms binding lifetime followed by a 50 ms sleep makes sure the binding has expired
            // before the callback arrives.
            var adapter = TestAdapter.Configured(lifetimeMs: 1);
            var callback = adapter.Start();
            Thread.Sleep(50);
            Assert.IsType<ADFSErrorPresentation>(adapter.Begin(callback + "&rublonState=ok&rublonToken=t1", new Context()));
        }

        [Fact]
        public void CallbackAddressDropsReservedParametersAndRefusesPlainHttp()
        {
            var url = new Uri("https://adfs.test/adfs/ls/?client=1&RUBLONSTATE=ok&rublon%54oken=t&rublonAdfsResume=x&a=2");
            // Reserved parameters are dropped whatever their case and even when percent-encoded
            // (%54 decodes to 'T'). The other parameters keep their order: client=1 and then a=2.
            Assert.Equal("https://adfs.test/adfs/ls/?client=1&a=2", CallbackUrlBuilder.Clean(url, url.PathAndQuery));
            var plain = new Uri("http://adfs.test/adfs/ls/");
            // A callback address over plain http is refused.
            Assert.Throws<AuthenticationFlowException>(() => CallbackUrlBuilder.Clean(plain, plain.PathAndQuery));
        }

        [Fact]
        public void FinishRefusesAnotherUserAnExpiredSessionOrNoCallback()
        {
            var adapter = TestAdapter.Configured();
            var context = new Context();
            adapter.Begin(adapter.Start() + "&rublonState=ok&rublonToken=t1", context);
            // Changing the confirmed user after Begin must make the finish fail and leave claims
            // null.
            adapter.ConfirmedUser = "mallory@example.com";
            Assert.IsType<ADFSErrorPresentation>(adapter.TryEndAuthentication(context, null, null, out var claims));
            Assert.Null(claims);

            adapter.ConfirmedUser = TestAdapter.User;
            context = new Context();
            adapter.Begin(adapter.Start() + "&rublonState=ok&rublonToken=t1", context);
            // The expiry is stored as UTC ticks in invariant-culture text. Setting it one second
            // in the past must make the finish fail.
            context.Data["RublonMfaExpires"] = DateTime.UtcNow.AddSeconds(-1).Ticks.ToString(CultureInfo.InvariantCulture);
            Assert.IsType<ADFSErrorPresentation>(adapter.TryEndAuthentication(context, null, null, out claims));

            context = new Context();
            // Without callback parameters, Begin only starts a transaction, so there is nothing to
            // finish.
            adapter.Begin("https://adfs.test/adfs/ls/", context);
            Assert.IsType<ADFSErrorPresentation>(adapter.TryEndAuthentication(context, null, null, out claims));
            Assert.Null(claims);
        }

        [Fact]
        public void BypassedUserGoesThroughTheProgressPageToTheClaim()
        {
            var adapter = TestAdapter.Configured();
            // The fake client throws this failure when asked to start a transaction.
            adapter.Client.Failure = new APIException.UserBypassedException("bypassed");
            var context = new Context();
            // A bypassed user skips the service's page but still goes through the progress page
            // before getting the claim.
            Assert.IsType<SkipPresentation>(adapter.Begin("https://adfs.test/adfs/ls/", context));
            Assert.Null(adapter.TryEndAuthentication(context, null, null, out var claims));
            Assert.Equal(MethodClaim, Assert.Single(claims).Type);
        }

        [Fact]
        public void BypassIsHonouredForTwoMinutesOnly()
        {
            var adapter = TestAdapter.Configured();
            adapter.Client.Failure = new APIException.UserBypassedException("bypassed");
            var context = new Context();
            adapter.Begin("https://adfs.test/adfs/ls/", context);
            var expires = new DateTime(long.Parse((string)context.Data["RublonMfaExpires"], CultureInfo.InvariantCulture), DateTimeKind.Utc);
            // The expiry is read back as UTC ticks. The range 110–121 s expects about 120 s, with
            // up to 10 s allowed for test runtime and 1 s of slack above.
            Assert.InRange(expires, DateTime.UtcNow.AddSeconds(110), DateTime.UtcNow.AddSeconds(121));
        }

        [Theory]
        [InlineData(false, typeof(SkipPresentation))]
        [InlineData(true, typeof(ADFSErrorPresentation))]
        public void UnreachableServiceFollowsTheFailMode(bool blockWhenAuthenticationFails, Type expected)
        {
            // Only an unreachable service follows the fail mode: false lets the user through to
            // the progress page, and true answers the error page.
            var adapter = TestAdapter.Configured(blockWhenAuthenticationFails);
            adapter.Client.Failure = new ConnectionException("refused", null);
            Assert.IsType(expected, adapter.Begin("https://adfs.test/adfs/ls/", new Context()));
        }

        [Fact]
        public void OtherServiceErrorsAnswerTheErrorPageWhateverTheFailMode()
        {
            var adapter = TestAdapter.Configured();
            // Any other APIException answers the error page, even under the default fail mode that
            // lets connection failures through.
            adapter.Client.Failure = new APIException("Project error");
            Assert.IsType<ADFSErrorPresentation>(adapter.Begin("https://adfs.test/adfs/ls/", new Context()));
        }

        [Fact]
        public void OnErrorAnswersTheErrorPageAndTheAdapterIsAvailable()
        {
            var adapter = TestAdapter.Configured();
            Assert.IsType<ADFSErrorPresentation>(adapter.OnError(null, new ExternalAuthenticationException("failed")));
            // The adapter counts as available for a user identified by a UPN claim.
            Assert.True(adapter.IsAvailableForUser(new Claim(ClaimTypes.Upn, TestAdapter.User), new Context()));
        }
    }
}
