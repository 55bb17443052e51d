/*
 * Builds the fixed error page AD FS shows when MFA fails. The constructor fills the message into
 * an HTML template once. The three form methods then return that page, a compatibility and
 * viewport head snippet, and a title, all ignoring the locale id.
 */
using System;
using System.Web;
using Microsoft.IdentityServer.Web.Authentication.External;

namespace ADFS_Plugin.ADFSAdapters
{
    //Presentation form is not authenticated

    /// <summary>
    /// This class along with ADFSAdapter and ADFSPresentation is based on Microsoft OOB Identity Provider SDK sample for ADFS
    /// ADFS and ADFS.2018 folders: https://github.com/microsoft/identity-plugin-sdk/tree/master/Samples/Sample%20Identity%20Provider/cs
    /// </summary>
    public class ADFSErrorPresentation : IAdapterPresentationForm
    {
        /// <summary>
        /// Template for String.Format with a single {0} slot; any other curly brace added here
        /// would make the constructor's format call throw.
        /// </summary>
        private String errorPageContent =
        @"
        <html>
            <head>
                <title > Rublon </title >
                <meta http-equiv='X-UA-Compatible' content='IE=edge'>
            </head>
            <body style='text-align: center; font-size:1.5em'>
                <div style = 'vertical-align:central;margin-top:100px;' >
                    Something went wrong while authenticating with Rublon Multi-Factor Authentication.
                    Please contact your administrator and pass following Error message: {0}
                </div>
            </body>
        </html>";

        public ADFSErrorPresentation(String message)
        {
            // The message is HTML-encoded first, so text such as <b> shows literally instead of
            // becoming markup; the result overwrites the template field, so each instance holds
            // one finished page.
            errorPageContent = String.Format(errorPageContent, HttpUtility.HtmlEncode(message));
        }

        public string GetFormHtml(int lcid)
        {
            return errorPageContent;
        }

        public string GetFormPreRenderHtml(int lcid)
        {
            return "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">";
        }

        public string GetPageTitle(int lcid)
        {
            return "Rublon Authentication Error";
        }
    }
}
