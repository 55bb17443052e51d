namespace ADFS_Plugin.ActiveDirectory
{
    public class DomainNameBasedNormalisationStrategy : IUserNameNormalisationStrategy
    {
        public string Normalise(string name)
        {
            // UPNs in format: username@domain.local
            // NETBIOS in format: domain\username
            int domainNamePartPosition = name.IndexOf(@"\");
            // A backslash is checked first, so "CORP\a@b" yields "a@b".
            if (domainNamePartPosition != -1)
                return name.Substring(domainNamePartPosition + 1);
            domainNamePartPosition = name.IndexOf(@"@");
            if (domainNamePartPosition != -1)
                return name.Substring(0, domainNamePartPosition);
            return name;
        }
    }
}
