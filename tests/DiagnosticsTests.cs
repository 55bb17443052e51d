/*
 * Checks that loading the authentication pipeline registers an event log source, and that a failed
 * sign-in is then written to that log. It also checks that loading still completes when the event
 * log store cannot be searched. Further tests map failures to diagnostic codes by type and by
 * whether they came through the callback, and recognise errors that mean a wrong secret key or a
 * wrong system token.
 */
using ADFS_Plugin.ADFSAdapters;
using ADFS_Plugin.Exceptions;
using ADFS_Plugin.Settings;
using Rublon.Sdk.Core.Exception;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Not run beside the other class of this collection: one changes the event log setting that
    /// the other's child processes inherit.
    /// </summary>
    [Collection("Process environment")]
    public class DiagnosticsTests
    {
        [Fact]
        public void PipelineLoadOpensTheEventLogThatFailuresAreWrittenTo()
        {
            // Default settings hold no system token or secret key, and the last assertion expects
            // this to be reported as API_NOT_CONFIGURED.
            var adapter = new TestAdapter(new ApplicationSettings(), new FakeRublon());
            // Load is given null and must still create the source that is checked on the next
            // line.
            adapter.OnAuthenticationPipelineLoad(null);
            Assert.True(EventLog.SourceExists("Rublon for AD FS"));
            // Starting a sign-in on the unconfigured adapter is the failure that should appear in
            // the log.
            adapter.Begin("https://adfs.test/adfs/ls/", new Context());
            adapter.OnAuthenticationPipelineUnload();
            // Contains compares whole message strings, so any change to the adapter's wording
            // makes these assertions fail.
            var messages = new EventLog("Rublon for AD FS").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToList();
            Assert.Contains("Event Log source for Rublon added", messages);
            Assert.Contains("Unable to prepare Rublon authentication: API_NOT_CONFIGURED", messages);
        }

        [Fact]
        public void PipelineLoadGoesOnWhenTheEventLogCannotBeSearched()
        {
            // GetTempFileName creates a file, so the local store path below names a file rather
            // than a folder, and the event log cannot be searched there.
            var store = Path.GetTempFileName();
            var type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + store);
            try
            {
                // There is no assertion; the test passes only if load returns without throwing.
                new TestAdapter(new ApplicationSettings(), new FakeRublon()).OnAuthenticationPipelineLoad(null);
            }
            finally
            {
                // This restores the earlier value. If that value was null, the variable is
                // removed, so later tests and child processes see the original setting.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", type);
                File.Delete(store);
            }
        }

        [Fact]
        public void FailuresAreClassifiedByWhereTheyHappened()
        {
            // Bare, a signature error gets an API_ code; wrapped in a CallbackException, the same
            // error gets a CREDENTIALS_ code, so the prefix records where the failure happened.
            Assert.Equal("API_SIGNATURE_INVALID", AuthenticationDiagnostics.Code(new APIException.InvalidSignatureException("signature")));
            Assert.Equal("CREDENTIALS_SIGNATURE_INVALID", AuthenticationDiagnostics.Code(new CallbackException("failed", new APIException.InvalidSignatureException("signature"))));
            Assert.Equal("CREDENTIALS_CONNECTION_FAILED", AuthenticationDiagnostics.Code(new CallbackException("failed", new ConnectionException("refused", null))));
            Assert.Equal("API_NOT_CONFIGURED", AuthenticationDiagnostics.Code(new RublonException.ConfigurationException("missing")));
            Assert.Equal("CREDENTIALS_TOKEN_UNKNOWN", AuthenticationDiagnostics.Code(new CallbackException("failed", new APIException.UnknownAccessTokenException("unknown"))));
            // Outside a callback, an unknown token has no code of its own and falls into the
            // general API_RESPONSE_ERROR.
            Assert.Equal("API_RESPONSE_ERROR", AuthenticationDiagnostics.Code(new APIException.UnknownAccessTokenException("unknown")));
            Assert.Equal("API_HTTP_SERVER_ERROR", AuthenticationDiagnostics.Code(new APIException.InvalidCoreResponseHttpStatus("500")));
            // The second argument is a fallback code. A cancelled callback ignores it, while an
            // unrecognised exception, as on the next line, gets it back unchanged.
            Assert.Equal("CREDENTIALS_VALIDATION_FAILED", AuthenticationDiagnostics.Code(new ADFSCallbackCanceledException("cancelled"), "API_PROCESSING_FAILED"));
            Assert.Equal("API_PROCESSING_FAILED", AuthenticationDiagnostics.Code(new InvalidOperationException(), "API_PROCESSING_FAILED"));
        }

        [Fact]
        public void ServiceErrorsAreRecognisedAsAWrongSecretKeyOrSystemToken()
        {
            Assert.True(ExceptionUtils.IsInvalidSecretKeyException(new APIException.InvalidSignatureException("signature")));
            Assert.False(ExceptionUtils.IsInvalidSecretKeyException(new APIException("Project error")));
            // Both this line and the next carry the same message, so the system-token check goes
            // by exception type: APIException counts, a plain RublonException does not.
            Assert.True(ExceptionUtils.IsInvalidSystemTokenException(new APIException("Project error")));
            Assert.False(ExceptionUtils.IsInvalidSystemTokenException(new RublonException("Project error")));
        }
    }
}
