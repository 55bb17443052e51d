/*
 * Looks up one user in the domain through System.DirectoryServices.AccountManagement and copies
 * its attributes into an ADUserData, returning null when nothing matches.
 */
using System.DirectoryServices.AccountManagement;
using log4net;

namespace ADFS_Plugin.ActiveDirectory
{
    public class InternalADUserDataProvider
    {
        private ILog log = LogManager.GetLogger(typeof(InternalADUserDataProvider));

        /// <summary>
        /// Virtual function that allows mocking
        /// </summary>
        protected virtual PrincipalContext CreatePrincipalContext()
        {
            // Binds to the default domain of the running process with its own credentials; a
            // subclass can override this to point the search elsewhere.
            return new PrincipalContext(ContextType.Domain);
        }

        public virtual ADUserData FindUserPrincipal(string name, IdentityType identityType)
        {
            log.DebugFormat("Searching for user data {0}", name);

            // The context is disposed on return, so every value needed is copied out before
            // leaving the block.
            using (PrincipalContext pc = CreatePrincipalContext())
            {
                log.DebugFormat("Searching in context {0}", pc);

                UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pc, identityType, name);

                log.DebugFormat("Found {0}", userPrincipal);

                if (userPrincipal == null)
                    return null;

                // Domain is taken from the context name, not from the user object.
                return new ADUserData
                {
                    UPN = userPrincipal.UserPrincipalName,
                    SamAccountName = userPrincipal.SamAccountName,
                    Email = userPrincipal.EmailAddress,
                    SID = userPrincipal.Sid.Value,
                    Domain = pc.Name
                };
            }
        }

    }
}
