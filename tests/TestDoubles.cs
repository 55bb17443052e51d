using ADFS_Plugin.ActiveDirectory;
using ADFS_Plugin.ADFSAdapters;
using ADFS_Plugin.MFA;
using ADFS_Plugin.MFA.Interfaces;
using ADFS_Plugin.Settings;
using Microsoft.IdentityServer.Web.Authentication.External;
using Newtonsoft.Json.Linq;
using Rublon.Sdk.TwoFactor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace Tests
{
    /// <summary>
    /// The MFA client as the tests want it to answer: a confirm address, or the failure it is given.
    /// </summary>
    class FakeRublon : IRublon
    {
        public Exception Failure;
        public AuthenticationParameters Started;

        public string SecretKey => "secret";

        public string Auth(AuthenticationParameters parameters)
        {
            Started = parameters;
            if (Failure != null)
                throw Failure;
            return "https://mfa.test/confirm/1";
        }
    }

    /// <summary>
    /// One sign-in, as AD FS keeps it.
    /// </summary>
    class Context : IAuthenticationContext
    {
        public Dictionary<string, object> Data { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// The adapter with the test's client, whose callback confirms ConfirmedUser as the service would.
    /// </summary>
    class TestAdapter : ADFSAdapter
    {
        public const string User = "carol@example.com";
        public string ConfirmedUser = User;
        public readonly FakeRublon Client;

        public TestAdapter(ApplicationSettings settings, FakeRublon client) : base(settings, client, new ActiveDirectoryUserDataProvider(null))
        {
            Client = client;
        }

        public static TestAdapter Configured(bool blockWhenAuthenticationFails = false, int lifetimeMs = 600000)
        {
            return new TestAdapter(new ApplicationSettings { SystemToken = "token", SecretKey = "secret", BlockWhenAuthenticationFails = blockWhenAuthenticationFails, MaxWaitTimeForRublonAuthenticationMs = lifetimeMs }, new FakeRublon());
        }

        public override IRublonADFSCallback CreateRublonCallback(IAuthenticationContext context, IRublon client, HttpListenerRequest request, EventLog eventLog)
        {
            return new ConfirmingCallback(client, context, ConfirmedUser);
        }

        public IAdapterPresentation Begin(string url, Context context, string user = User)
        {
            var uri = new Uri(url);
            return BeginForRequest(user, uri, uri.PathAndQuery, context);
        }

        /// <summary>
        /// Starts a sign-in and returns the address the service sends the user back to.
        /// </summary>
        public string Start()
        {
            Begin("https://adfs.test/adfs/ls/?client=1", new Context());
            return Client.Started.CallbackUrl;
        }
    }

    class ConfirmingCallback : RublonADFSCallback
    {
        private readonly string user;

        public ConfirmingCallback(IRublon client, IAuthenticationContext context, string user) : base(client, context, null, null)
        {
            this.user = user;
        }

        public override void Call()
        {
            UserAuthenticated(user, new JObject());
        }
    }
}
