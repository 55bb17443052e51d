/*
 * Presentation form whose body is a page stored in the resources, returned unchanged for any
 * locale id, with the shared head snippet and a fixed progress title.
 */
using System;
using Microsoft.IdentityServer.Web.Authentication.External;
using ADFS_Plugin.Resources;

namespace ADFS_Plugin.ADFSAdapters
{
    //Presentation form is not authenticated
    sealed class SkipPresentation : IAdapterPresentationForm
    {
        public string GetFormHtml(int lcid)
        {
            return Resource.html;
        }

        public string GetFormPreRenderHtml(int lcid)
        {
            return "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">";
        }

        public string GetPageTitle(int lcid)
        {
            return "Rublon MFA Progress";
        }
    }
}
