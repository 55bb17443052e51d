using ADFS_Plugin.Exceptions;
using ADFS_Plugin.MFA.Interfaces;
using Microsoft.IdentityServer.Web.Authentication.External;
using Newtonsoft.Json.Linq;
using Rublon.Sdk.TwoFactor;
using System;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using ADFS_Plugin.ADFSAdapters;

namespace ADFS_Plugin.MFA
{
    /// <summary>
    /// Connects the Rublon SDK callback flow to an ADFS authentication context. The base
    /// RublonCallback gets its access token and state from the context's Data dictionary through
    /// the overridden hooks. Cancel and error outcomes become ADFS-specific exceptions for the
    /// caller to handle. On success the Rublon user id is stored back into the context, and the
    /// event is written to diagnostics. IsRublonCallbackRequest lets a caller tell a returning
    /// Rublon request from a first visit.
    /// </summary>
    public class RublonADFSCallback : RublonCallback, IRublonADFSCallback
    {
        private readonly IAuthenticationContext context;
        private readonly EventLog eventLog;
        private readonly Action<string, EventLogEntryType> diagnosticSink;

        public RublonADFSCallback(IRublon rublon2fa, IAuthenticationContext _context, HttpListenerRequest request, EventLog _eventLog) : this(
            rublon2fa,
            _context,
            request,
            _eventLog,
            null)
        {
        }

        /// <summary>
        /// Also accepts an optional diagnostic sink, which takes priority over the event log when
        /// present.
        /// </summary>
        internal RublonADFSCallback(IRublon rublon2fa, IAuthenticationContext _context, HttpListenerRequest request, EventLog _eventLog, Action<string, EventLogEntryType> diagnosticSink) : base(rublon2fa)
        {
            context = _context;
            eventLog = _eventLog;
            this.diagnosticSink = diagnosticSink;
        }

        private void LogEvent(string message, EventLogEntryType type)
        {
            // Passes two writers to ADFSAdapter.WriteDiagnostic: a console write, and the sink or
            // event log; with neither set, the second writes nothing.
            ADFSAdapter.WriteDiagnostic(
                () => Console.Write(message),
                () =>
                {
                    if (diagnosticSink != null)
                    {
                        diagnosticSink(message, type);
                        return;
                    }

                    if (eventLog != null)
                    {
                        eventLog.WriteEntry(message, type);
                    }
                });
        }

        protected override string GetAccessToken()
        {
            return GetCallbackValue("rublonToken");
        }

        protected override string GetState()
        {
            return GetCallbackValue("rublonState");
        }

        private string GetCallbackValue(string name)
        {
            // A missing key or a value that is not a string both yield null.
            if (!context.Data.TryGetValue(name, out var value))
            {
                return null;
            }

            return value as string;
        }

        protected override void HandleCancel()
        {
            // The state value goes into the message, and is empty when the context holds none.
            throw new ADFSCallbackCanceledException($"Rublon Auth canceled - rublonState {GetState()}");
        }

        protected override void HandleError()
        {
            throw new ADFSCallbackErrorException();
        }

        protected override void UserAuthenticated(string userId, JObject jObject)
        {
            // Storing the id in the context lets later steps of the same ADFS flow read who
            // authenticated.
            context.Data["authUserid"] = userId;
            LogEvent("User Authenticated with Rublon: " + userId + AdfsMfaFlow.DiagnosticSuffix(context), EventLogEntryType.Information);
        }

        public bool IsRublonCallbackRequest()
        {
            // True only when the context holds a non-empty "rublonState" string.
            return !string.IsNullOrEmpty(GetState());
        }

        public override void Call()
        {
            base.Call();
        }
    }
}
