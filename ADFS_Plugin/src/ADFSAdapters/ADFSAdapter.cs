/*
 * Adds Rublon as a second factor to AD FS sign-in. BeginAuthentication either starts a Rublon
 * login, appending a signed, time-limited resume binding to the cleaned AD FS address and sending
 * the browser to the returned page, or, when the browser comes back with Rublon parameters, checks
 * that binding and keeps the state and token in the context. TryEndAuthentication checks phase and
 * expiry, completes the Rublon callback and issues a claim only when the confirmed user matches
 * the session user, unless a bypass was recorded. AdfsMfaFlow keeps the context keys and
 * lifetimes, and CallbackUrlBuilder keeps the binding format. Failures in either method clear the
 * session keys and log a short code.
 */
using ADFS_Plugin.ActiveDirectory;
using ADFS_Plugin.MFA;
using ADFS_Plugin.MFA.Interfaces;
using ADFS_Plugin.Settings;
using Microsoft.IdentityServer.Web.Authentication.External;
using Rublon.Sdk.Core.Exception;
using Rublon.Sdk.TwoFactor;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Collections.Generic;
using System.Web;

namespace ADFS_Plugin.ADFSAdapters
{
    /// <summary>
    /// Rublon for AD FS adapter.
    /// </summary>
    public class ADFSAdapter : IAuthenticationAdapter
    {
        /// <summary>
        /// Adapter's instance Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// stores settings instance
        /// </summary>
        protected ISettingsProvider settingsProvider;
        /// <summary>
        /// Plugin settings.
        /// </summary>
        private ApplicationSettings settings;

        /// <summary>
        /// User data provider
        /// </summary>
        IUserDataProvider userDataProvider;

        /// <summary>
        /// Obiekt SDK.
        /// </summary>
        private IRublon rublon;

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public ADFSAdapter()
        {
            // Unique instance Id
            lock (initialisationLock)
            {
                // Each instance made by the public constructor takes the next number from the
                // shared static counter, starting at 1, and the lock stops two instances built at
                // once from getting the same Id. Instances built through the protected constructor
                // skip this and keep Id 0.
                Id = objectId++;
            }
            // The version is read with a null-conditional call, so a missing assembly version
            // leaves the message ending after "v".
            LogEvent("Initialising Rublon AD FS module v" + this.GetType().Assembly.GetName().Version?.ToString(), EventLogEntryType.Information);
            // InitialiseInstance is virtual, and the settings, user data provider and SDK client
            // all come from it. An override that leaves one of them null makes BeginForRequest
            // fail inside its try block and return its error page.
            InitialiseInstance();
        }

        /// <summary>
        /// instance constructor with parameters
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="client"></param>
        /// <param name="users"></param>
        protected ADFSAdapter(ApplicationSettings settings, IRublon client, IUserDataProvider users)
        {
            // Lets a caller supply settings, SDK client and user provider directly. Unlike the
            // public constructor, it assigns no Id, writes no log entry and leaves
            // settingsProvider null.
            this.settings = settings;
            rublon = client;
            userDataProvider = users;
        }

        /// <summary>
        /// Instance initialisation with default settings
        /// </summary>
        protected virtual void InitialiseInstance()
        {
            // Loads the plugin settings from the registry under the base path into the settings
            // field, which BeginForRequest checks on each request.
            settingsProvider = new WindowsRegistryBasedSettingsProvider() { BaseRegistryPath = Constants.BASE_REGISTRY_PATH };
            settings = settingsProvider.LoadSettings();
            // The factory gets its own registry provider on the same base path, not the
            // settingsProvider field.
            var rublonFactory = new Rublon2FAFactory(new WindowsRegistryBasedSettingsProvider() { BaseRegistryPath = Constants.BASE_REGISTRY_PATH });
            // _eventLog is static and only assigned in OnAuthenticationPipelineLoad. The provider
            // therefore receives whatever log exists at construction time, which is null if
            // pipeline load has not yet run.
            userDataProvider = new ActiveDirectoryUserDataProvider(_eventLog) { RublonSettingsProvider = settingsProvider };
            rublon = rublonFactory.Create();
        }
        /// <summary>
        /// Metadata.
        /// </summary>
        public IAuthenticationAdapterMetadata Metadata
        {
            get
            {
                // A new metadata object is built on every read of the property.
                return new ADFSMetadata();
            }
        }
        /// <summary>
        /// Begins authentication.
        /// </summary>
        /// <param name="identityClaim"></param>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public IAdapterPresentation BeginAuthentication(Claim identityClaim, HttpListenerRequest request, IAuthenticationContext context)
        {
            // A missing identity claim becomes a null user, which InitializeContext rejects with
            // ADFS_CONTEXT_INVALID, so the caller gets the error page rather than an exception.
            return BeginForRequest(identityClaim == null ? null : identityClaim.Value, request.Url, request.RawUrl, context);
        }

        /// <summary>
        /// The url supplies the query and authority, and rawUrl supplies the path and query as
        /// sent; Clean combines the two to rebuild the callback address.
        /// </summary>
        internal IAdapterPresentation BeginForRequest(string user, Uri url, string rawUrl, IAuthenticationContext context)
        {
            // Names the stage in the log when the exception is neither an
            // AuthenticationFlowException nor a recognised SDK type. It is API_PROCESSING_FAILED
            // only while rublon.Auth runs.
            string errorCode = "AUTHENTICATION_ERROR";
            try
            {
                // Release old session data.
                if (context != null && context.Data != null)
                    AdfsMfaFlow.Clear(context);
                // check if rublon was configured
                if (!settings.IsAdapterConfigured())
                {
                    // Returned before InitializeContext, so no user or expiry is stored for this
                    // context.
                    LogEvent("Unable to prepare Rublon authentication: API_NOT_CONFIGURED", EventLogEntryType.Error);
                    return new ADFSErrorPresentation("API credentials are not configured.");
                }
                // Throws for a null context or a blank user, and the outer catch turns that into
                // the generic error page.
                AdfsMfaFlow.InitializeContext(context, user, settings.MaxWaitTimeForRublonAuthenticationMs);

                var query = HttpUtility.ParseQueryString(url.Query);
                // Clean strips the Rublon and resume parameters. On a return trip this gives the
                // same address that was fingerprinted when the binding was created.
                var callback = CallbackUrlBuilder.Clean(url, rawUrl);

                // verify if this is return/callback from Rublon authentication
                if (query.GetValues("rublonState") != null || query.GetValues("rublonToken") != null ||
                    query.GetValues(CallbackUrlBuilder.ResumeParameter) != null)
                {
                    // Any one of the three return parameters selects the resume branch.
                    // SingleQueryValue then demands exactly one non-blank resume value, so a token
                    // without a binding, or a repeated binding, ends in the error page.
                    var binding = CallbackUrlBuilder.SingleQueryValue(url, CallbackUrlBuilder.ResumeParameter);
                    // Checks signature, version, expiry, user tag and request fingerprint, and
                    // returns the expiry ticks written into the binding.
                    var expires = CallbackUrlBuilder.Validate(callback, binding, user, rublon.SecretKey);
                    // Stored only after validation passes, so log lines for a rejected binding
                    // carry no binding_sha256 suffix; InitializeContext already removed any
                    // earlier one.
                    context.Data[AdfsMfaFlow.Correlation] = CallbackUrlBuilder.BindingFingerprint(binding);
                    var mfaState = CallbackUrlBuilder.SingleQueryValue(url, "rublonState");
                    // A missing or repeated rublonState throws in SingleQueryValue, and any single
                    // value other than exactly "ok" is handled as cancel or deny.
                    if (mfaState != "ok")
                    {
                        // The suffix is read before Clear because Clear removes the correlation
                        // key it is built from.
                        var correlation = AdfsMfaFlow.DiagnosticSuffix(context);
                        AdfsMfaFlow.Clear(context);
                        LogEvent("Unable to prepare Rublon authentication: CALLBACK_CANCELLED_OR_DENIED" + correlation, EventLogEntryType.Warning);
                        return new ADFSErrorPresentation("Rublon authentication was cancelled or denied. Start a new login.");
                    }

                    // store data for next application stage
                    context.Data["rublonToken"] = CallbackUrlBuilder.SingleQueryValue(url, "rublonToken");
                    // Token and state are kept for TryEndAuthentication, which requires state "ok"
                    // and a non-blank token before it builds the callback handler.
                    context.Data["rublonState"] = mfaState;
                    // The binding's own expiry replaces the one set by InitializeContext, and
                    // LimitForLocalPost then caps it at two minutes from now.
                    context.Data[AdfsMfaFlow.Expires] = expires.ToString(CultureInfo.InvariantCulture);
                    AdfsMfaFlow.LimitForLocalPost(context);
                    // Finalize and Bypass are the two phases TryEndAuthentication accepts.
                    context.Data[AdfsMfaFlow.Phase] = AdfsMfaFlow.Finalize;
                    LogEvent("Rublon callback accepted for AD FS credentials validation" + AdfsMfaFlow.DiagnosticSuffix(context), EventLogEntryType.Information);
                    return new SkipPresentation();
                }

                // Start Rublon authentication via SDK
                callback = CallbackUrlBuilder.Create(callback, user, rublon.SecretKey, settings.MaxWaitTimeForRublonAuthenticationMs);
                // The correlation is the SHA-256 of the exact resume value placed in the callback,
                // so the start and return log lines for one login share the same binding_sha256.
                context.Data[AdfsMfaFlow.Correlation] = CallbackUrlBuilder.BindingFingerprint(CallbackUrlBuilder.SingleQueryValue(new Uri(callback), CallbackUrlBuilder.ResumeParameter));

                // Looked up after the callback and correlation are set, so a lookup failure is
                // logged with the suffix and the context is cleared by the outer catch.
                var userData = userDataProvider.Get(user);
                if (userData == null)
                    throw new AuthenticationFlowException("AD_USER_LOOKUP_FAILED", "User data is not available.");

                string resultUrl;
                try
                {
                    LogEvent("Initializing Rublon authentication with an application callback" + AdfsMfaFlow.DiagnosticSuffix(context), EventLogEntryType.Information);
                    errorCode = "API_PROCESSING_FAILED";
                    // The returned URL is checked below before the browser is sent there.
                    resultUrl = rublon.Auth(new AuthenticationParameters()
                    {
                        Username = user,
                        UserEmail = userData.Email,
                        CallbackUrl = callback
                    });
                    // Reset so that a failure after the SDK call is not logged as an API
                    // processing failure.
                    errorCode = "AUTHENTICATION_ERROR";
                }
                catch (APIException.UserBypassedException)
                {
                    LogEvent("Rublon user explicitly bypassed" + AdfsMfaFlow.DiagnosticSuffix(context), EventLogEntryType.Information);
                    // A bypass reported by Rublon skips the second factor: TryEndAuthentication
                    // sees phase Bypass and issues claims without a Rublon callback, if called
                    // within two minutes.
                    return CompleteBypass(context);
                }
                catch (RublonException exc) when (exc is ConnectionException || exc is APIException.InvalidCoreResponseHttpStatus)
                {
                    // Only connection failures and bad HTTP status reach this branch. With
                    // BlockWhenAuthenticationFails set, the rethrow goes to the outer catch, which
                    // logs a code and shows the error page; otherwise the login is bypassed.
                    if (settings.BlockWhenAuthenticationFails)
                        throw;
                    LogEvent("Rublon initialization unavailable; applying configured FailMode bypass" + AdfsMfaFlow.DiagnosticSuffix(context), EventLogEntryType.Warning);
                    return CompleteBypass(context);
                }
                // The Rublon URL must be absolute https with no user info. Anything else, an empty
                // result included, is treated as an invalid response and never sent to the
                // browser.
                if (string.IsNullOrWhiteSpace(resultUrl) || !Uri.TryCreate(resultUrl, UriKind.Absolute, out var mfaUrl) ||
                    mfaUrl.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(mfaUrl.UserInfo))
                    throw new AuthenticationFlowException("CORE_WEBURI_INVALID", "Core returned an invalid authentication URL.");
                return new ADFSPresentation(resultUrl);
            }
            catch (Exception exc)
            {
                // Every exception in this method ends here, rethrown SDK failures included.
                // Clearing the keys makes a later TryEndAuthentication fail ValidateContext, and
                // AuthenticationDiagnostics.Code uses errorCode as its fallback.
                var correlation = AdfsMfaFlow.DiagnosticSuffix(context);
                AdfsMfaFlow.Clear(context);
                LogEvent("Unable to prepare Rublon authentication: " + AuthenticationDiagnostics.Code(exc, errorCode) + correlation, EventLogEntryType.Error);
                return new ADFSErrorPresentation("Unable to start or resume authentication. Start a new login.");
            }
        }

        /// <summary>
        /// Attempts to end authentication.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="proofData"></param>
        /// <param name="request"></param>
        /// <param name="outgoingClaims"></param>
        /// <returns></returns>
        public IAdapterPresentation TryEndAuthentication(IAuthenticationContext context, IProofData proofData, HttpListenerRequest request, out Claim[] outgoingClaims)
        {
            // Set first so every return path leaves it null unless FinishAuthentication fills it.
            outgoingClaims = null;
            var errorCode = "CREDENTIALS_VALIDATION_FAILED";
            try
            {
                // Rejects a context with no session user or with an expiry in the past. After a
                // failed BeginForRequest the keys are gone, so this throws.
                AdfsMfaFlow.ValidateContext(context);

                var stage = AdfsMfaFlow.Read(context.Data, AdfsMfaFlow.Phase);
                // Bypass sessions skip all Rublon checks and finish at once.
                if (stage == AdfsMfaFlow.Bypass)
                    return FinishAuthentication(context, out outgoingClaims);

                // Finish Rublon authentication and verify results.
                if (stage != AdfsMfaFlow.Finalize || AdfsMfaFlow.Read(context.Data, "rublonState") != "ok" ||
                    string.IsNullOrWhiteSpace(AdfsMfaFlow.Read(context.Data, "rublonToken")))
                    throw new AuthenticationFlowException("CALLBACK_SUCCESS_MISSING", "Missing successful Rublon callback.");
                // Removing any earlier authUserid means the value read below was written during
                // this call, not left over in the context.
                context.Data.Remove("authUserid");
                var callbackHandler = CreateRublonCallback(context, rublon, request, _eventLog);
                if (!callbackHandler.IsRublonCallbackRequest())
                    throw new AuthenticationFlowException("CALLBACK_SUCCESS_MISSING", "Missing Rublon callback.");
                // From here an unrecognised failure is logged as a processing failure.
                errorCode = "CREDENTIALS_PROCESSING_FAILED";
                callbackHandler.Call();
                var expectedUser = AdfsMfaFlow.Read(context.Data, AdfsMfaFlow.User);
                var authenticatedUser = AdfsMfaFlow.Read(context.Data, "authUserid");
                // The comparison ignores case, in line with UserTag, which uppercases the user. An
                // empty or missing authUserid fails.
                if (string.IsNullOrEmpty(authenticatedUser) || !string.Equals(expectedUser, authenticatedUser, StringComparison.OrdinalIgnoreCase))
                    throw new AuthenticationFlowException("CREDENTIALS_USER_MISMATCH", "The authenticated user does not match this AD FS session.");

                return FinishAuthentication(context, out outgoingClaims);
            }
            catch (Exception exc)
            {
                // Reset again so no claims leave together with an error page.
                outgoingClaims = null;
                var correlation = AdfsMfaFlow.DiagnosticSuffix(context);
                AdfsMfaFlow.Clear(context);
                LogEvent("Rublon continuation failed: " + AuthenticationDiagnostics.Code(exc, errorCode) + correlation, EventLogEntryType.Error);
                return new ADFSErrorPresentation("Authentication could not be verified. Start a new login.");
            }
        }

        /// <summary>
        /// Marks the session as finished without a second factor and gives TryEndAuthentication two
        /// minutes from now. The user set by InitializeContext stays, which ValidateContext
        /// requires.
        /// </summary>
        private static IAdapterPresentation CompleteBypass(IAuthenticationContext context)
        {
            context.Data[AdfsMfaFlow.Phase] = AdfsMfaFlow.Bypass;
            context.Data[AdfsMfaFlow.Expires] = DateTime.UtcNow.AddMinutes(2).Ticks.ToString(CultureInfo.InvariantCulture);
            return new SkipPresentation();
        }

        /// <summary>
        /// Clears all session keys before returning, so the same context cannot be finished twice.
        /// It returns null instead of a page, with one authentication-method claim carrying the
        /// unspecified method URI.
        /// </summary>
        private IAdapterPresentation FinishAuthentication(IAuthenticationContext context, out Claim[] claims)
        {
            var correlation = AdfsMfaFlow.DiagnosticSuffix(context);
            AdfsMfaFlow.Clear(context);
            claims = new[] { new Claim(ClaimTypes.AuthenticationMethod, "http://schemas.microsoft.com/ws/2008/06/identity/authenticationmethod/unspecified") };
            LogEvent("TryEndAuthentication. Authentication passed" + correlation, EventLogEntryType.Information);
            return null;
        }
        /// <summary>
        /// Error page presentation.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public virtual IAdapterPresentation RedirectToErrorPage(Exception ex)
        {
            // The exception is not shown to the user; every error gets the same fixed message.
            return new ADFSErrorPresentation("AD FS could not complete Rublon authentication. Start a new login.");
        }
        /// <summary>
        /// Creates the callback handler.
        /// </summary>
        public virtual IRublonADFSCallback CreateRublonCallback(IAuthenticationContext context, IRublon client, HttpListenerRequest request, EventLog eventLog)
        {
            // Virtual so a subclass can supply another handler. The default passes the static
            // event log, which may be null.
            return new RublonADFSCallback(client, context, request, eventLog);
        }

        /// <summary>
        /// Always true.
        /// </summary>
        /// <param name="identityClaim"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool IsAvailableForUser(Claim identityClaim, IAuthenticationContext context)
        {
            return true;
        }
        /// <summary>
        /// Adapter load event.
        /// </summary>
        /// <param name="configData"></param>
        public void OnAuthenticationPipelineLoad(IAuthenticationMethodConfigData configData)
        {
            // Checking or creating an event source needs administrative rights; a failure here
            // is ignored, as LogEvent ignores write failures, so logging never breaks sign-in.
            try
            {
                // Creates the source when either the log or the source is missing.
                if (!EventLog.Exists(EVENT_LOG) || !EventLog.SourceExists(EVENT_SOURCE))
                {
                    EventLog.CreateEventSource(new EventSourceCreationData(EVENT_SOURCE, EVENT_LOG));
                }
            }
            catch (Exception)
            {
            }
            // Assigned even if creating the source failed; write errors from it are then swallowed
            // by LogEvent.
            _eventLog = new EventLog(EVENT_LOG, ".", EVENT_SOURCE);
            LogEvent("Event Log source for Rublon added", EventLogEntryType.Information);
        }

        /// <summary>
        /// Writes message to stdout (console window) and event log if available.
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="type">event log entry type</param>
        public static void LogEvent(string message, EventLogEntryType type)
        {
            // Console and event log are written separately, so a failing console write does not
            // stop the event entry.
            WriteDiagnostic(() => Console.Write(message), () =>
            {
                // Before OnAuthenticationPipelineLoad runs, messages reach the console only.
                if (_eventLog != null)
                    _eventLog.WriteEntry(message, type);
            });
        }

        /// <summary>
        /// Each sink runs in its own try block and every exception is swallowed, so logging cannot
        /// throw into the authentication flow.
        /// </summary>
        internal static void WriteDiagnostic(Action consoleSink, Action eventSink)
        {
            try { consoleSink(); }
            catch (Exception) { }
            try { eventSink(); }
            catch (Exception) { }
        }
        /// <summary>
        /// Adapter disposal event.
        /// </summary>
        public void OnAuthenticationPipelineUnload()
        {
        }
        /// <summary>
        /// Error presentation.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="ex"></param>
        /// <returns></returns>
        public IAdapterPresentation OnError(HttpListenerRequest request, ExternalAuthenticationException ex)
        {
            // Goes through the virtual RedirectToErrorPage so a subclass can change the error page
            // in one place.
            return RedirectToErrorPage(ex);
        }

        private const string EVENT_LOG = "Rublon for AD FS";
        private const string EVENT_SOURCE = "Rublon for AD FS";
        /// <summary>
        /// Next instance Id; read and incremented only under initialisationLock.
        /// </summary>
        private static int objectId = 1;
        private static readonly object initialisationLock = new object();
        /// <summary>
        /// Event log reference
        /// </summary>
        private static EventLog _eventLog = null;
    }

    /// <summary>
    /// Holds the keys the adapter keeps in the AD FS context data, and the lifetime rules. Read,
    /// Clear and DiagnosticSuffix accept a null context or null data, while InitializeContext and
    /// ValidateContext throw.
    /// </summary>
    internal static class AdfsMfaFlow
    {
        /// <summary>
        /// Keys in context.Data: User holds the session user, Phase holds Finalize or Bypass,
        /// Expires holds UTC ticks as invariant text, and Correlation holds the binding's SHA-256
        /// hex.
        /// </summary>
        internal const string User = "userid";
        internal const string Phase = "RublonStage";
        internal const string Finalize = "Finalize";
        internal const string Bypass = "Bypass";
        internal const string Expires = "RublonMfaExpires";
        internal const string Correlation = "Rublon.DiagnosticCorrelation";
        /// <summary>
        /// Ten minutes caps every MFA session, and the two-minute LocalPostLifetimeMs caps the
        /// window after the Rublon callback.
        /// </summary>
        internal const int MaximumMfaLifetimeMs = 600000;
        internal const int LocalPostLifetimeMs = 120000;
        /// <summary>
        /// Example: 0 or -5 gives 600000, 900000 gives 600000, and 30000 stays 30000.
        /// </summary>
        internal static int BoundMfaLifetime(int lifetimeMs)
        {
            return lifetimeMs <= 0 ? MaximumMfaLifetimeMs : Math.Min(lifetimeMs, MaximumMfaLifetimeMs);
        }

        internal static void InitializeContext(IAuthenticationContext context, string user, int lifetimeMs)
        {
            if (context == null || context.Data == null)
                throw new AuthenticationFlowException("ADFS_CONTEXT_INVALID", "Invalid AD FS authentication context.");
            // Clearing happens before the user check, so a blank user still wipes any earlier
            // session keys.
            Clear(context);
            if (string.IsNullOrWhiteSpace(user))
                throw new AuthenticationFlowException("ADFS_CONTEXT_INVALID", "Invalid AD FS authentication context.");
            context.Data[User] = user;
            // Ticks are UTC and stored as text, which ValidateContext and LimitForLocalPost parse
            // back with long.TryParse.
            context.Data[Expires] = DateTime.UtcNow.AddMilliseconds(BoundMfaLifetime(lifetimeMs)).Ticks.ToString(CultureInfo.InvariantCulture);
        }
        internal static void LimitForLocalPost(IAuthenticationContext context)
        {
            if (!long.TryParse(Read(context.Data, Expires), out var expires))
                throw new AuthenticationFlowException("ADFS_CONTEXT_INVALID", "Missing continuation expiry.");
            // Keeps the earlier of the two. With eight minutes left, the expiry becomes two
            // minutes from now; with one minute left, it stays.
            context.Data[Expires] = Math.Min(expires, DateTime.UtcNow.AddMilliseconds(LocalPostLifetimeMs).Ticks).ToString(CultureInfo.InvariantCulture);
        }
        internal static void ValidateContext(IAuthenticationContext context)
        {
            // A missing user, a missing or unparsable expiry, or a current tick past the expiry
            // all give the same ADFS_CONTEXT_EXPIRED error.
            if (context == null || context.Data == null || string.IsNullOrEmpty(Read(context.Data, User)) ||
                !long.TryParse(Read(context.Data, Expires), out var expires) || DateTime.UtcNow.Ticks > expires)
                throw new AuthenticationFlowException("ADFS_CONTEXT_EXPIRED", "The AD FS authentication session is missing or expired. Start a new login.");
        }
        internal static string Read(Dictionary<string, object> values, string key)
        {
            object value;
            // A key present with a non-string value also yields null.
            return values != null && values.TryGetValue(key, out value) ? value as string : null;
        }
        internal static void Clear(IAuthenticationContext context)
        {
            if (context == null || context.Data == null) return;
            // Removes every key the adapter writes, so ValidateContext fails afterwards and no
            // token or state from an earlier attempt survives.
            foreach (var key in new[] { User, Phase, Expires, Correlation, "authUserid", "rublonState", "rublonToken" })
                context.Data.Remove(key);
        }
        internal static string DiagnosticSuffix(IAuthenticationContext context)
        {
            var value = context == null ? null : Read(context.Data, Correlation);
            // Only a value of exactly 64 lowercase hex characters, the form BindingFingerprint
            // produces, is echoed into the log; anything else gives an empty suffix.
            return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                ? "; binding_sha256=" + value : "";
        }
    }

    /// <summary>
    /// Builds and checks the signed resume value added to the callback address given to Rublon. An
    /// HMAC derived from the Rublon secret key covers a keyed tag for the user, a fingerprint of
    /// the cleaned request address and query, and a lifetime.
    /// </summary>
    internal static class CallbackUrlBuilder
    {
        internal const string ResumeParameter = "rublonAdfsResume";
        /// <summary>
        /// Compared ignoring case. Clean drops these names from the callback query, so the
        /// fingerprint never includes the values Rublon or this code add.
        /// </summary>
        private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "rublonState","rublonToken","adfs_context","adfs_auth_method",
            "rublonAdfsResume","rublonAdfsContext","rublonAdfsAuthMethod","rublonAdfsNonce"
        };

        internal static string Clean(Uri requestUrl, string rawUrl)
        {
            // Accepts only https and a raw path starting with exactly one slash and holding no
            // fragment, so the rebuilt address stays on the request's own scheme and host.
            if (requestUrl == null || requestUrl.Scheme != Uri.UriSchemeHttps ||
                string.IsNullOrEmpty(rawUrl) || !rawUrl.StartsWith("/", StringComparison.Ordinal) ||
                rawUrl.StartsWith("//", StringComparison.Ordinal) || rawUrl.IndexOf('#') >= 0)
                throw new AuthenticationFlowException("CALLBACK_URL_INVALID", "Invalid AD FS callback address.");
            var queryStart = rawUrl.IndexOf('?');
            // Without a query the raw path is appended to the scheme, host and port unchanged.
            if (queryStart < 0) return requestUrl.GetLeftPart(UriPartial.Authority) + rawUrl;
            var path = rawUrl.Substring(0, queryStart);
            var pairs = rawUrl.Substring(queryStart + 1).Split('&').Where(pair =>
            {
                var separator = pair.IndexOf('=');
                // Names are URL-decoded before the check, so an encoded form of a reserved name is
                // dropped too. A pair with no '=' is judged by its whole text.
                return !Reserved.Contains(HttpUtility.UrlDecode(separator < 0 ? pair : pair.Substring(0, separator)));
            });
            var updatedQuery = string.Join("&", pairs);
            // Example: "/adfs/ls/?client-request-id=x&rublonToken=t" becomes the authority plus
            // "/adfs/ls/?client-request-id=x". If every pair is removed, the "?" is dropped as
            // well.
            return requestUrl.GetLeftPart(UriPartial.Authority) + path + (updatedQuery.Length == 0 ? "" : "?" + updatedQuery);
        }

        internal static string Create(string callback, string user, string secret, int lifetimeMs)
        {
            if (string.IsNullOrWhiteSpace(user)) throw new AuthenticationFlowException("ADFS_CONTEXT_INVALID", "Missing callback user.");
            // Sixteen random bytes make each binding distinct even for the same user, address and
            // time.
            var nonce = new byte[16]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(nonce);
            var issued = DateTime.UtcNow;
            // Version 2, user tag, issue and expiry ticks, request fingerprint and nonce are
            // serialised as JSON without whitespace and base64url-encoded. This encoded text is
            // what gets signed.
            var payload = Encode(System.Text.Encoding.UTF8.GetBytes(new Newtonsoft.Json.Linq.JObject {
                {"v",2}, {"userTag",UserTag(user, secret)}, {"issued",issued.Ticks}, {"expires",issued.AddMilliseconds(AdfsMfaFlow.BoundMfaLifetime(lifetimeMs)).Ticks},
                {"request",RequestFingerprint(callback)}, {"nonce",Encode(nonce)}
            }.ToString(Newtonsoft.Json.Formatting.None)));
            // The resume value is "payload.signature". Base64url holds no '.', so Validate can
            // split on the dot. "?" or "&" is chosen by whether the callback already has a query.
            return callback + (callback.IndexOf('?') < 0 ? "?" : "&") + ResumeParameter + "=" + payload + "." + Encode(Sign(payload, secret));
        }

        internal static long Validate(string callback, string binding, string user, string secret)
        {
            // The 4096-character cap is checked before any decoding.
            if (string.IsNullOrEmpty(binding) || binding.Length > 4096) throw new AuthenticationFlowException("CALLBACK_BINDING_MISSING", "Missing or invalid MFA callback binding.");
            // Both halves must exist and the signature must match before the payload is parsed. A
            // malformed base64 half throws FormatException, which the caller logs under its
            // fallback code.
            var parts = binding.Split('.'); if (parts.Length != 2 || !Equal(Sign(parts[0], secret), Decode(parts[1]))) throw new AuthenticationFlowException("CALLBACK_SIGNATURE_INVALID", "Invalid MFA callback signature.");
            var value = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(Decode(parts[0]))); var expires = value.Value<long>("expires"); var issued = value.Value<long>("issued");
            // Rejects another version, an expiry already past or not after issue, a lifetime over
            // ten minutes, or an issue time more than 30 seconds ahead of this server's clock. It
            // also rejects another user's tag, another request fingerprint or an empty nonce.
            if (value.Value<int>("v") != 2 || expires <= DateTime.UtcNow.Ticks || expires <= issued || expires - issued > TimeSpan.FromMilliseconds(AdfsMfaFlow.MaximumMfaLifetimeMs).Ticks || issued > DateTime.UtcNow.AddSeconds(30).Ticks ||
                !string.Equals(value.Value<string>("userTag"), UserTag(user, secret), StringComparison.Ordinal) ||
                !string.Equals(value.Value<string>("request"), RequestFingerprint(callback), StringComparison.Ordinal) ||
                string.IsNullOrEmpty(value.Value<string>("nonce"))) throw new AuthenticationFlowException("CALLBACK_BINDING_OR_EXPIRY_INVALID", "The MFA callback does not match this login or has expired.");
            // The caller stores this as Expires, and LimitForLocalPost then shortens it.
            return expires;
        }

        internal static string SingleQueryValue(Uri url, string name)
        {
            var values = HttpUtility.ParseQueryString(url.Query).GetValues(name);
            // A missing, repeated or blank parameter is rejected, so duplicates such as "a=1&a=2"
            // never decide which value is used.
            if (values == null || values.Length != 1 || string.IsNullOrWhiteSpace(values[0]))
                throw new AuthenticationFlowException("CALLBACK_PARAMETER_INVALID", "The MFA callback is incomplete or ambiguous. Start a new login.");
            return values[0];
        }

        internal static string BindingFingerprint(string binding)
        {
            // The hash is rendered as 64 lowercase hex characters, the only form DiagnosticSuffix
            // will log.
            using (var hash = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(binding))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Covers scheme, host, port and path plus every query key and value. Keys are sorted
        /// ordinally, so parameter order does not change the result.
        /// </summary>
        private static string RequestFingerprint(string callback)
        {
            var uri = new Uri(callback); var query = HttpUtility.ParseQueryString(uri.Query);
            var text = new System.Text.StringBuilder(uri.GetLeftPart(UriPartial.Path));
            foreach (var key in query.AllKeys.OrderBy(k => k, StringComparer.Ordinal))
            {
                // Each key and value is written as length, colon, text, and each key group ends in
                // ';'. Key "ab" with value "c" gives "2:ab1:c;", while key "a" with value "bc"
                // gives "1:a2:bc;", so the two stay distinct. A null key is written as "0:".
                Append(text, key ?? ""); foreach (var value in query.GetValues(key) ?? new string[0]) Append(text, value); text.Append(';');
            }
            using (var hash = System.Security.Cryptography.SHA256.Create()) return Encode(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text.ToString())));
        }
        private static void Append(System.Text.StringBuilder output, string value) { value = value ?? ""; output.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value); }
        /// <summary>
        /// The HMAC key is derived from the secret with a fixed label and then used over the
        /// payload. The payload is base64url, so ASCII encoding loses nothing.
        /// </summary>
        private static byte[] Sign(string payload, string secret)
        {
            if (string.IsNullOrWhiteSpace(secret)) throw new AuthenticationFlowException("API_NOT_CONFIGURED", "API key is not configured.");
            byte[] key; using (var hkdf = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret))) key = hkdf.ComputeHash(System.Text.Encoding.UTF8.GetBytes("Rublon.AD_FS.CallbackBinding.v2"));
            using (var hmac = new System.Security.Cryptography.HMACSHA256(key)) return hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes(payload));
        }
        /// <summary>
        /// Uses its own label-derived key, separate from Sign. The user is uppercased first, so
        /// "user" and "USER" give the same tag, in line with the case-insensitive check in
        /// TryEndAuthentication.
        /// </summary>
        private static string UserTag(string user, string secret) { if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(secret)) throw new AuthenticationFlowException("ADFS_CONTEXT_INVALID", "Missing callback identity."); byte[] key; using (var hkdf = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret))) key = hkdf.ComputeHash(System.Text.Encoding.UTF8.GetBytes("Rublon.AD_FS.UserBinding.v1")); using (var hmac = new System.Security.Cryptography.HMACSHA256(key)) return Encode(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(user.ToUpperInvariant()))); }
        /// <summary>
        /// ORs the difference of every byte and decides only after the full length; unequal lengths
        /// return false at once.
        /// </summary>
        internal static bool Equal(byte[] a, byte[] b) { if (a.Length != b.Length) return false; var d = 0; for (var i = 0; i < a.Length; i++) d |= a[i] ^ b[i]; return d == 0; }
        /// <summary>
        /// Base64url without padding: a 32-byte HMAC gives 44 base64 characters, and trimming the
        /// '=' leaves 43.
        /// </summary>
        private static string Encode(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// Padding is restored to a multiple of four: 43 characters give (43 + 3) / 4 * 4 = 44, so
        /// one '=' is added.
        /// </summary>
        private static byte[] Decode(string value) { var s = value.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '=')); }
    }

    /// <summary>
    /// Carries a short code for the event log alongside the message, and
    /// AuthenticationDiagnostics.Code returns that code as it is.
    /// </summary>
    internal sealed class AuthenticationFlowException : InvalidOperationException
    {
        internal readonly string Code;
        internal AuthenticationFlowException(string code, string message) : base(message) { Code = code; }
    }

    internal static class AuthenticationDiagnostics
    {
        /// <summary>
        /// SDK exceptions wrapped in CallbackException are judged by their inner exception and get
        /// CREDENTIALS_ codes, while unwrapped ones get API_ codes.
        /// </summary>
        internal static string Code(Exception exception, string fallback = "AUTHENTICATION_ERROR")
        {
            var authentication = exception as AuthenticationFlowException;
            if (authentication != null) return authentication.Code;
            var wrapped = exception is Rublon.Sdk.Core.Exception.CallbackException;
            var cause = wrapped ? exception.InnerException : exception;
            // Checks run in order, so the specific SDK types must stay above the general
            // APIException test.
            if (cause is Rublon.Sdk.Core.Exception.APIException.InvalidSignatureException) return wrapped ? "CREDENTIALS_SIGNATURE_INVALID" : "API_SIGNATURE_INVALID";
            if (cause is Rublon.Sdk.Core.Exception.ConnectionException) return wrapped ? "CREDENTIALS_CONNECTION_FAILED" : "API_CONNECTION_FAILED";
            if (cause is Rublon.Sdk.Core.Exception.RublonException.ConfigurationException) return "API_NOT_CONFIGURED";
            // The expired and unknown token codes apply only to wrapped failures; unwrapped ones
            // fall through to the later checks.
            if (cause is Rublon.Sdk.Core.Exception.APIException.AccessTokenExpiredException && wrapped) return "CREDENTIALS_TOKEN_EXPIRED";
            if (cause is Rublon.Sdk.Core.Exception.APIException.UnknownAccessTokenException && wrapped) return "CREDENTIALS_TOKEN_UNKNOWN";
            if (cause is Rublon.Sdk.Core.Exception.APIException.InvalidCoreResponseHttpStatus) return wrapped ? "CREDENTIALS_HTTP_SERVER_ERROR" : "API_HTTP_SERVER_ERROR";
            if (cause is Rublon.Sdk.Core.Exception.APIException) return wrapped ? "CREDENTIALS_API_ERROR" : "API_RESPONSE_ERROR";
            // A CallbackException with no inner exception matches none of the checks and lands
            // here as CREDENTIALS_VALIDATION_FAILED. The fallback is used only for unwrapped,
            // unmatched exceptions.
            return wrapped ? "CREDENTIALS_VALIDATION_FAILED" : fallback;
        }
    }
}
