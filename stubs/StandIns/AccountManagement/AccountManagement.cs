// Stand-in for System.DirectoryServices.AccountManagement, which is not part of Mono, and for the domain's
// directory behind it: the users come from a tab-separated text file (UPN, sAMAccountName, e-mail, SID,
// a user a line) named by the environment variable AD_USERS_FILE.
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public enum IdentityType
    {
        UserPrincipalName,
        SamAccountName
    }

    /// <summary>
    /// A connection to the domain's directory; without the users file it throws, as an unreachable
    /// domain does.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        internal readonly string[][] Users;

        public PrincipalContext(ContextType contextType)
        {
            var file = Environment.GetEnvironmentVariable("AD_USERS_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new InvalidOperationException("The server could not be contacted (AD_USERS_FILE names no file).");
            Users = File.ReadAllLines(file).Where(line => line.Trim().Length > 0).Select(line => line.Split('\t')).ToArray();
            Name = Environment.UserDomainName;
        }

        public string Name { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A user of the directory.
    /// </summary>
    public class UserPrincipal
    {
        public string UserPrincipalName { get; private set; }
        public string SamAccountName { get; private set; }
        public string EmailAddress { get; private set; }
        public SecurityIdentifier Sid { get; private set; }

        /// <summary>
        /// Matches by UPN or sAMAccountName, ignoring case; null when none matches, and throws when
        /// several do.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var column = identityType == IdentityType.UserPrincipalName ? 0 : 1;
            var found = context.Users.Where(user => string.Equals(user[column], identityValue, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (found.Length > 1)
                throw new InvalidOperationException("Multiple principals match " + identityValue + ".");
            if (found.Length == 0)
                return null;
            return new UserPrincipal { UserPrincipalName = found[0][0], SamAccountName = found[0][1], EmailAddress = found[0][2], Sid = new SecurityIdentifier(found[0][3]) };
        }
    }
}
