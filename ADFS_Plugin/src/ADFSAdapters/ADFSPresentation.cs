using Microsoft.IdentityServer.Web.Authentication.External;
using System;
using System.Web;

namespace ADFS_Plugin.ADFSAdapters
{
    //Presentation form is not authenticated
    // This class along with ADFSAdapter and ADFSMetadata is based on Microsoft OOB Identity Provider SDK sample for ADFS
    // ADFS and ADFS.2018 folders: https://github.com/microsoft/identity-plugin-sdk/tree/master/Samples/Sample%20Identity%20Provider/cs
    public class ADFSPresentation : IAdapterPresentationForm
    {
        private string Url { get; set; }
        public ADFSPresentation(String url)
        {
            Url = url;
        }

        /// <summary>
        /// The URL is encoded separately for the attribute and for the script string, because each
        /// context needs its own escaping; the link remains as a fallback when script does not run.
        /// </summary>
        public string GetFormHtml(int lcid)
        {
            return "<p>Please wait while we redirect you to Rublon for authentication.</p>" +
                "<a href='" + HttpUtility.HtmlAttributeEncode(Url) + "'>Continue to Rublon</a>" +
                "<script>window.location.replace(" + HttpUtility.JavaScriptStringEncode(Url, true) + ");</script>";
        }

        public string GetFormPreRenderHtml(int lcid)
        {
            return "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">";
        }

        public string GetPageTitle(int lcid)
        {
            return "Rublon MFA";
        }
    }
}
