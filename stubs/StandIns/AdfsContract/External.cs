// Stand-in for AD FS's external authentication adapter contract (Microsoft.IdentityServer.Web), which no
// registry serves: only the interfaces and the exception, with the members the adapter implements and uses.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Claims;

namespace Microsoft.IdentityServer.Web.Authentication.External
{
    /// <summary>
    /// An adapter that AD FS creates and calls for its second authentication step.
    /// </summary>
    public interface IAuthenticationAdapter
    {
        IAuthenticationAdapterMetadata Metadata { get; }
        IAdapterPresentation BeginAuthentication(Claim identityClaim, HttpListenerRequest request, IAuthenticationContext context);
        bool IsAvailableForUser(Claim identityClaim, IAuthenticationContext context);
        void OnAuthenticationPipelineLoad(IAuthenticationMethodConfigData configData);
        void OnAuthenticationPipelineUnload();
        IAdapterPresentation OnError(HttpListenerRequest request, ExternalAuthenticationException ex);
        IAdapterPresentation TryEndAuthentication(IAuthenticationContext context, IProofData proofData, HttpListenerRequest request, out Claim[] claims);
    }

    /// <summary>
    /// What AD FS shows of the adapter and which claim identifies the user.
    /// </summary>
    public interface IAuthenticationAdapterMetadata
    {
        string AdminName { get; }
        string[] AuthenticationMethods { get; }
        int[] AvailableLcids { get; }
        Dictionary<int, string> FriendlyNames { get; }
        Dictionary<int, string> Descriptions { get; }
        string[] IdentityClaims { get; }
        bool RequiresIdentity { get; }
    }

    /// <summary>
    /// A page the adapter answers.
    /// </summary>
    public interface IAdapterPresentation
    {
        string GetPageTitle(int lcid);
    }

    /// <summary>
    /// A page whose form AD FS renders inside its own sign-in page.
    /// </summary>
    public interface IAdapterPresentationForm : IAdapterPresentation
    {
        string GetFormHtml(int lcid);
        string GetFormPreRenderHtml(int lcid);
    }

    /// <summary>
    /// One sign-in; Data travels with it between BeginAuthentication and TryEndAuthentication.
    /// </summary>
    public interface IAuthenticationContext
    {
        Dictionary<string, object> Data { get; }
    }

    /// <summary>
    /// The fields the user posted back.
    /// </summary>
    public interface IProofData
    {
        Dictionary<string, object> Properties { get; }
    }

    /// <summary>
    /// The adapter's configuration, as AD FS hands it over at pipeline load.
    /// </summary>
    public interface IAuthenticationMethodConfigData
    {
    }

    /// <summary>
    /// An error that AD FS reports to the adapter's OnError.
    /// </summary>
    public class ExternalAuthenticationException : Exception
    {
        public ExternalAuthenticationException(string message) : base(message)
        {
        }
    }
}
