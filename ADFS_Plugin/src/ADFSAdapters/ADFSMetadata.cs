/*
 * Describes the adapter to AD FS: an admin name carrying the assembly's major.minor version, one
 * unspecified authentication method, English-only names and descriptions, and a requirement that
 * AD FS supply the user's UPN claim. Each collection property builds a fresh array or dictionary
 * on every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Claims;
using Microsoft.IdentityServer.Web.Authentication.External;

namespace ADFS_Plugin.ADFSAdapters
{
    /// <summary>
    /// This class along with ADFSAdapter and ADFSPresentation is based on Microsoft OOB Identity Provider SDK sample for ADFS
    /// ADFS and ADFS.2018 folders: https://github.com/microsoft/identity-plugin-sdk/tree/master/Samples/Sample%20Identity%20Provider/cs
    /// </summary>
    public class ADFSMetadata : IAuthenticationAdapterMetadata
    {
        public string AdminName
        {
            get { return "Rublon for AD FS " + GetVersion(); }
        }

        public virtual string[] AuthenticationMethods
        {
            get { return new string[] { "http://schemas.microsoft.com/ws/2008/06/identity/authenticationmethod/unspecified" }; }
        }

        public int[] AvailableLcids
        {
            get
            {
                List<int> lcids = new List<int>();
                // The single locale offered; FriendlyNames and Descriptions key their text by this
                // same LCID.
                lcids.Add(new CultureInfo("en-us").LCID); //eng            
                return lcids.ToArray();
            }
        }

        public Dictionary<int, string> FriendlyNames
        {
            get
            {
                Dictionary<int, String> friendlyNames = new Dictionary<int, String>();
                friendlyNames.Add(new CultureInfo("en-us").LCID, "Rublon MFA adapter for AD FS");
                return friendlyNames;
            }
        }

        public Dictionary<int, String> Descriptions
        {
            get
            {
                Dictionary<int, String> descriptions = new Dictionary<int, String>();
                descriptions.Add(new CultureInfo("en-us").LCID, "Rublon Multi Factor adapter for AD FS");
                return descriptions;
            }
        }

        public String[] IdentityClaims
        {
            get
            {
                List<String> claims = new List<String>();
                // UPN is the only identity claim requested; RequiresIdentity returning true asks
                // AD FS to supply it before the adapter runs.
                claims.Add(ClaimTypes.Upn);               
                return claims.ToArray();
            }
        }

        public bool RequiresIdentity
        {
            get
            {
                return true;
            }
        }

        private string GetVersion()
        {
            // Reads the version of the assembly containing ADFSAdapter and keeps only major and
            // minor, e.g. 4.2.
            return string.Format("{0}.{1}", typeof(ADFSAdapter).Assembly.GetName().Version.Major,
                typeof(ADFSAdapter).Assembly.GetName().Version.Minor);
        }
    }
}
