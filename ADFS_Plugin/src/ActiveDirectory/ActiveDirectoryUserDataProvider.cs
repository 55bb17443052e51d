/*
 * Resolves a sign-in name into the username, email and SID used for MFA. Get decides whether the
 * name is a UPN, then asks InternalADUserDataProvider for the directory record, either by UPN or
 * by a normalised account name. It builds UserData with the UPN as the username. Directory errors
 * are logged and treated as no match, so a missing record fails only later, when no UPN can be
 * produced. Progress goes to the console and, when one was supplied, to the Windows event log.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using ADFS_Plugin.Exceptions;
using ADFS_Plugin.Settings;
using log4net;

namespace ADFS_Plugin.ActiveDirectory
{
    /// <summary>
    /// This is a default userDataProvider, getting the data from Active Directory
    /// </summary>
    public class ActiveDirectoryUserDataProvider: IUserDataProvider
    {
        /// <summary>
        /// May be null; LogEvent then writes only to the console.
        /// </summary>
        private EventLog eventLog;
        public ISettingsProvider RublonSettingsProvider { get; set; }

        public void LogEvent(string message, EventLogEntryType type)
        {
            Console.Write(message);

            if (this.eventLog != null)
            {
                 this.eventLog.WriteEntry(message, type);
            }           
        }

        /// <summary>
        /// Both collaborators get defaults in the constructor and can be replaced afterwards; Get
        /// uses whatever is assigned at call time.
        /// </summary>
        public InternalADUserDataProvider UserDataGetter { get; set; }
        public IUserNameNormalisationStrategy UserNameNormalisationStrategy { get; set; }

        public ActiveDirectoryUserDataProvider(EventLog _eventLog)
        {
            this.eventLog = _eventLog;
            UserDataGetter = new InternalADUserDataProvider();
            UserNameNormalisationStrategy = new DomainNameBasedNormalisationStrategy();
        }

        public UserData Get(string ntlmOrUPN)
        {
            bool nameIsUPN = ntlmOrUPN.Contains("@");

            LogEvent($"Getting user data for: {ntlmOrUPN}, from AD (login isUPN: {nameIsUPN})", EventLogEntryType.Information);

            ADUserData principal = GetUserDataFromInternalProvider(ntlmOrUPN, nameIsUPN);

            // The resulting username is the directory UPN, or the typed name when a UPN login
            // found no record.
            return CollectDataWithUPNAsRublonUsername(ntlmOrUPN, nameIsUPN, principal);
        }

        private UserData CollectDataWithNTLMAsRublonUsername(string ntlmOrUPN, bool nameIsUPN, ADUserData principal)
        {
            string rublonUsername = "";
            if (nameIsUPN)
            {
                rublonUsername = GetDownLevelLogonNameFromUPN(ntlmOrUPN, principal);
            }
            else
            {
                //no need to check parse, since the username is the ntlm already
                rublonUsername = ntlmOrUPN;
            }

            if (string.IsNullOrWhiteSpace(rublonUsername))
                throw new CanNotGetUserDataException("Can not get username for Rublon login, NTLM (Down-Level Logon Name) is empty. " +
                    "It usually means that used tried to login with UPN, and ntlm couldn't be determined, please check if access to a Active Directory is possible");

            if (principal != null)
            {
                return new UserData(rublonUsername, principal.Email, principal.SID);
            }
            else
            {
                return new UserData(rublonUsername, "", "");
            }
        }

        private UserData CollectDataWithUPNAsRublonUsername(string ntlmOrUPN, bool loginNameIsUPN, ADUserData principal)
        {
            // A UPN login already carries a usable username, so a failed or empty lookup still
            // lets sign-in continue with empty email and SID.
            if (loginNameIsUPN && principal == null)
            {
                LogEvent("No additional user data provided, using only username ", EventLogEntryType.Information);
                return new UserData(ntlmOrUPN, "", "");
            }

            // Reached for down-level logins with no record, or for any record lacking a UPN; both
            // throw, since no username can be formed.
            ThrowIfInvalidUPN(principal);
            
            return new UserData(principal.UPN, principal.Email, principal.SID);
        }

        private static void ThrowIfInvalidUPN(ADUserData principal)
        {
            if (principal == null || string.IsNullOrWhiteSpace(principal.UPN))
                throw new CanNotGetUserDataException("Can not get username for Rublon login, UPN is empty, " +
                    "it ussually means, that user tried to login with NTLM, and UPN couldn't be determined, please check if UPN is set in Active Directory");
        }

        private ADUserData GetUserDataFromInternalProvider(string ntlmOrUPN, bool nameIsUPN)
        {
            ADUserData principal = null;

            try
            {
                if (nameIsUPN)
                {
                    principal = UserDataGetter.FindUserPrincipal(ntlmOrUPN, IdentityType.UserPrincipalName);
                }
                else
                {
                    // Strips the domain so the account-name search gets just "jdoe" from
                    // "CORP\jdoe".
                    string normalisedName = UserNameNormalisationStrategy.Normalise(ntlmOrUPN);
                    principal = UserDataGetter.FindUserPrincipal(normalisedName, IdentityType.SamAccountName);
                }

                LogEvent($"Found the following: {(principal == null ? " none" : principal.ToString())} ", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // Every exception, including failure to reach the domain, is swallowed after
                // logging and leaves principal null for the caller to handle.
                LogEvent($"Error occurred, while getting data from AD for user {ntlmOrUPN}. Exception: {ex}", EventLogEntryType.Error);
            }

            return principal;
        }

        private string GetDownLevelLogonNameFromUPN(string upn, ADUserData principal)
        {
            if (principal == null)
                return "";

            string domainName = "";
            if (string.IsNullOrEmpty(principal.Domain))
            {
                int index = upn.IndexOf('@');
                if (index != -1 && index < upn.Length)
                {
                    domainName = upn.Substring(index + 1);
                }
            }
            else
            {
                domainName = principal.Domain;
            }

            int firstDot = domainName.IndexOf('.');
            if (firstDot == -1)
            {
                return domainName + @"\" + principal.SamAccountName;
            }
            else
            {
                return domainName.Substring(0, firstDot) + @"\" + principal.SamAccountName;
            }

        }
    }
}
