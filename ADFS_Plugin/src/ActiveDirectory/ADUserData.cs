/*
 * Holds the directory attributes found for one user; ToString puts them on one line for the
 * lookup's log messages.
 */
namespace ADFS_Plugin.ActiveDirectory
{
    public class ADUserData
    {
        public string UPN { get; set; }
        public string SamAccountName { get; set; }
        public string Email { get; set; }
        public string SID { get; set; }
        public string Domain { get; set; }

        public override string ToString()
        {
            return $"UPN: {UPN}; SamAccountName: {SamAccountName}; Email: {Email}; SID: {SID}; Domain: {Domain}";
        }
    }
}
