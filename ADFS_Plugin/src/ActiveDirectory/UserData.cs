namespace ADFS_Plugin.ActiveDirectory
{
    /// <summary>
    /// Class used to represent the User data needed by Rublon initiation, Rublon username, SID and Email (optional)
    /// </summary>
    public class UserData
    {
        public string Email { get; internal set; }
        public string RublonUsername { get; internal set; }
        public string SID { get; internal set; }

        /// <summary>
        /// Nulls are stored as empty strings, so consumers can rely on all three values being
        /// non-null.
        /// </summary>
        public UserData(string rublonUsername, string email, string SID)
        {
            this.RublonUsername = rublonUsername == null ? "" : rublonUsername;
            this.Email = email == null ? "" : email;
            this.SID = SID == null ? "" : SID;
        }
    }
}
